using System;
using System.Data;

namespace cyteTra.Common
{
    /// <summary>
    /// Transaction interface
    /// </summary>
    public interface ITransaction
    {
        /// <summary>
        /// Begin a new transaction on the current database
        /// </summary>
        /// <returns>
        /// Exception if this is a client proxied transaction (transactions
        /// are not supported over remoting
        /// </returns>
        Exception BeginTransaction();
        /// <summary>
        /// Commit
        /// </summary>
        /// <returns></returns>
        Exception Commit();
        /// <summary>
        /// Rollback
        /// </summary>
        /// <returns></returns>
        Exception Rollback();

        /// <summary>
        /// The ADO.NET transaction and its connection, so commands can be enlisted in it. Begin,
        /// Commit and Rollback return failures as Exception values.
        /// </summary>
        IDbTransaction DbTransaction { get; }
        IDbConnection Connection { get; }
    }
}
