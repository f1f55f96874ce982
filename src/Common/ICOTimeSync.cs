using System;
using System.Linq;

namespace cyteTra.Common
{
    /// <summary>
    /// Implemented on the client and reached through IDMClient.COTimeSync, which is settable so the
    /// application can choose the implementation. SynchronizeWithServer reports only whether the
    /// clock was changed. An unchanged clock can still be a valid state.
    /// </summary>
    public interface ICOTimeSync
    {
        /// <summary>
        /// Syncs the time on the client to the time on the server
        /// </summary>
        /// <returns>
        /// Returns a boolean whether the time was at all changed - maybe
        /// used by the application to decide what to do next - normally
        /// if not changed I would say it would still be a valid application state
        /// if time were off by less than a minute (this is accounted for in the transactions 
        /// TimeDelta which can also be used in a synchronize message etc
        /// 
        /// The purpose of this funciton is to ensure all times are essentially synched
        /// the tricky part is datetime fields
        /// field values must be converted from client -> local tz -> GMT -> DB in the server
        /// field values must also be converted DB -> GMT -> LocalTZ -> Client for data returned from the DB
        /// all datetime computation values (results from calcFunctions) are unchanged
        /// In the middletier, I think it is most efficient to leave DateTime values in client tz until put into db or converted back to client
        /// </returns>
        bool SynchronizeWithServer(); 
    }
}
