/*
 * Client-side contract for signing in and out, locking documents, starting transactions, listing
 * users and roles and checking permissions, with events for connection status changes and for
 * refreshing static list timestamps.
 */
using System.Collections;

using cyteTra.Common;
using cyteTra.Security.Roles;
using cyteTra.MiddleTier;

namespace cyteTra.Common
{
    /// <summary>
    /// Parameterless callback type used by the UpdateStaticListsTimeStamps event.
    /// </summary>
    public delegate void StaticTimeStamps();

    public interface IDMClient // available on client only
    {
        void Login(string sUserName, string password);
        void Login(Hashtable Credentials);        
        void Logout();

        void LockDoc(string EntityName, MiddleTier.ID EntityID);
        void UnlockDoc(string EntityName, MiddleTier.ID EntityID);

        ITransaction GetNewTransaction();

        cyteTra.Security.Roles.UserInfo[] GetAllUsers();
        cyteTra.Security.Roles.RoleInfo[] GetAllRoles();

        string UserName { get; }

        ICOTimeSync COTimeSync { get; set; }

        bool CheckPermission(string permissionName);

        event ConnectionStatus ConnectionStatusChanged;
        event StaticTimeStamps UpdateStaticListsTimeStamps;
    }
}
