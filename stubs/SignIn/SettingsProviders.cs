// Stand-ins for the directory and sign-in service that DMServer asks through cyteTra.Security: users,
// passwords, organizational units and roles come from the program's settings:
//   <add key="User.alice" value="password;OU" />   one per user
//   <add key="Roles" value="Administrators;Clerks" />
using System.Collections;
using System.Collections.Generic;
using System.Security.Principal;
using Infoworld.Configuration;
using cyteTra.Security;
using cyteTra.Security.Roles;

namespace cyteTra.Stubs
{
    public class SettingsAuthenticationProvider : IAuthenticationProvider
    {
        public bool Authenticate(NamePasswordCredential credential, out IIdentity identity)
        {
            identity = null;
            string[] user = SettingsRolesProvider.User(credential.Account);
            if (user == null || user[0] != credential.Password)
                return false;
            identity = new GenericIdentity(credential.Account, "Settings");
            return true;
        }

        public bool Authenticate(Hashtable credentials, out IIdentity identity)
        {
            return Authenticate(new NamePasswordCredential((string)credentials["UserName"], (string)credentials["Password"]), out identity);
        }
    }

    public class SettingsRolesProvider : IRolesProvider
    {
        private const string UserPrefix = "User.";

        /// <summary>
        /// The user's password and unit, or null for an unknown user.
        /// </summary>
        internal static string[] User(string userName)
        {
            string value = userName == null ? null : ConfigurationManager.ServiceAppSettings[UserPrefix + userName];
            return value == null ? null : value.Split(';');
        }

        public string GetOu(string userName)
        {
            string[] user = User(userName);
            return user == null || user.Length < 2 ? string.Empty : user[1];
        }

        public RoleInfo[] GetAllRoles()
        {
            List<RoleInfo> roles = new List<RoleInfo>();
            foreach (string role in (ConfigurationManager.ServiceAppSettings["Roles"] ?? "").Split(';'))
                if (role != "")
                    roles.Add(new RoleInfo(role));
            return roles.ToArray();
        }

        public UserInfo[] GetAllUsers()
        {
            List<UserInfo> users = new List<UserInfo>();
            foreach (string key in ConfigurationManager.ServiceAppSettings.AllKeys)
                if (key.StartsWith(UserPrefix))
                    users.Add(new UserInfo(key.Substring(UserPrefix.Length), GetOu(key.Substring(UserPrefix.Length))));
            return users.ToArray();
        }
    }
}
