using System;
using System.Data;

using cyteTra.Common;

namespace cyteTra.MiddleTier
{
    /// <summary>
    /// Persistence Manager implementation on the Client
    /// 
    /// This mimic the server side Persistence Manager which 
    /// gets the data and saves the data for a certain entity type.
    /// If this were to run on the middletier, an entity would normally call 
    /// DataAdapter.Save()
    /// Since this is running on the client many of these methods do not apply.
    /// </summary>
    public abstract class ClientPersistenceManager : IPersistenceManager
    {
        #region Fields, Constructor
        private DataSet _dsData;

        /// <summary>
        /// Allow subclass to retrieve data 
        /// </summary>
        /// <returns></returns>
        protected abstract DataSet OnGetData();

        /// <summary>
        /// Internal so only clients can instantitate this but other types may subclass
        /// </summary>
        internal protected ClientPersistenceManager()
        {
            // Calls the abstract OnGetData from the base constructor. The override therefore runs
            // before the subclass constructor body and cannot rely on fields that body assigns.
            _dsData = OnGetData();
        }

        #endregion

        #region IPersistenceManager Members



        public DataSet GetData(IRootEntityMetadata metadata, DataSet dsParameters, bool wrapped, Guid SessionID)
        {
            // Returns the dataset loaded at construction for every request, ignoring metadata,
            // parameters and session.
            return _dsData;
        }

        public Exception SaveData(IRootEntityMetadata metadata, DataSet dsData, out DataSet dsOut, bool wrapped)
        {
            // Throws instead of returning the Exception, so callers get a thrown error here.
            throw new Exception("The dataset is read only! It cannot be saved.");
        }

        public void CloseSession(Guid SessionID)
        {
            // This class doesnt hold session data
        }

        #endregion
    }
}
