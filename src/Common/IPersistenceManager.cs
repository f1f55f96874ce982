using System;
using System.Data;
using cyteTra.MiddleTier;

namespace cyteTra.Common
{
    /// <summary>
    /// SaveData's signature returns failures as an Exception value, but the client implementation
    /// throws, so callers should handle both. The SessionID given to GetData groups open queries so
    /// that CloseSession can discard them later.
    /// </summary>
    public interface IPersistenceManager
    {
        /// <summary>
        /// Gets data from the data access layer
        /// </summary>
        DataSet GetData(IRootEntityMetadata metadata, DataSet dsParameters, 
            bool wrapped, Guid SessionID);

        /// <summary>
        /// Saves the data by calling the Data Adapters accordingly
        /// </summary>
        /// <param name="dsData"></param>
        /// <param name="metadata"></param>
        /// <param name="dsOut">Get this dataset back so the session data can be merged</param>
        Exception SaveData(IRootEntityMetadata metadata, DataSet dsData, 
            out DataSet dsOut, bool wrapped);

        /// <summary>
        /// Called when closing a session so the persistence manager can cleanup open queries organized by session Id
        /// This is the same ID sent to Get and Save however now we only send the Id without a request for the data
        /// after this we return nothing - no exception either
        /// </summary>
        /// <param name="SessionID">The session to close - pull all activity online where SessionID matches, then discard it</param>
        void CloseSession(Guid SessionID);
    }
}
