/*
 * Holds a session number and a time span in serializable form; because it implements
 * ILogicalThreadAffinative, an instance placed in the remoting call context travels with remote
 * calls. Each constructor sets one or both values, and an unset value stays zero.
 */
using System;
using System.Runtime.Remoting.Messaging;

namespace cyteTra.Common
{
    [Serializable]
    public class ContextData : ILogicalThreadAffinative
    {
        private int _sessionID;
        private TimeSpan _timespan = new TimeSpan(0, 0, 0);

        public ContextData(int sessionID)
        {
            _sessionID = sessionID;
        }
       
        public ContextData(TimeSpan timespan)
        {
            _timespan = timespan;
        }
        public ContextData(int sessionID, TimeSpan timespan)
        {
            _sessionID = sessionID;
            _timespan = timespan;
        }
        public int SessionID { get { return _sessionID; } }
        public TimeSpan timespan { get { return _timespan; } }
    }
}
