/*
 * Contract of the remoting server object that tracks logged-in sessions, document locks and
 * permissions. In DMServer the Login overloads return a new session id, and the other calls act on
 * the session id carried in the call context.
 */
using System.Data;
using System.Collections;
using System.Security.Principal;

using cyteTra.Common;
using cyteTra.Security.Roles;
using cyteTra.MiddleTier;

namespace cyteTra.Common
{
    /// <summary>
    /// interface to the DM encapsulator (remoting object)    
    /// </summary>    
    public interface IDMServer : IRemotingBase
    {
        int Login(string sUserName, string password);
        int Login(Hashtable Credentials);
        int Login(IIdentity iid);
        void Logout();
        void Logout(string sUserName);
        void Ping();
        void LockDoc(string sEntityID, MiddleTier.ID iDocumentID);
        /// <summary>
        /// When bUnlockIfMineOnly is false, DMServer also releases a lock held by another session.
        /// </summary>
        void UnlockDoc(string sEntityID, MiddleTier.ID iDocumentID, bool bUnlockIfMineOnly);
        string GetInfo();
        bool CheckPermission(string permissionName);
        void FillUsersDataSet(ref DataSet dsUsers);

        RoleInfo[] GetAllRoles();
        cyteTra.Security.Roles.UserInfo[] GetAllUsers();

        string UserName { get; }
        bool IsLoggedIn { get; }
        string UserOU { get; }

        ITransaction GetNewTransaction();
    }
}
