using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Runtime.Serialization;

namespace cyteTra.DataDef
{
    /// <summary>
    /// The SQL errors of every row that failed in a save with bulk error reporting, thrown together
    /// after all rows were tried.
    /// </summary>
    [Serializable]
    public class BulkErrorSqlException : Exception
    {
        private List<string> _errors = new List<string>();

        public BulkErrorSqlException()
        {
        }

        protected BulkErrorSqlException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _errors = (List<string>)info.GetValue("Errors", typeof(List<string>));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Errors", _errors);
        }

        public void CopyFrom(SqlErrorCollection errors)
        {
            foreach (SqlError error in errors)
                _errors.Add(error.Message);
        }

        /// <summary>
        /// The messages of the collected errors, in the order they came.
        /// </summary>
        public IList<string> Errors
        {
            get { return _errors; }
        }

        public override string Message
        {
            get { return string.Join(Environment.NewLine, _errors); }
        }
    }
}
