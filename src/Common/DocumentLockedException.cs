using System;
using System.Runtime.Serialization;

namespace cyteTra.Common
{
    /// <summary>
    /// Thrown when a document is locked by another live session. Serializable, so it crosses
    /// remoting to the client.
    /// </summary>
    [Serializable]
    public class DocumentLockedException : Exception
    {
        public DocumentLockedException(string message) : base(message)
        {
        }

        protected DocumentLockedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
