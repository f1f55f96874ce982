using System;
using System.Collections;
using System.Security.Principal;
using Infoworld.Configuration;
using cyteTra.Security.Roles;

namespace cyteTra.Security
{
    /// <summary>
    /// Checks a user's credentials and gives the user's identity.
    /// </summary>
    public interface IAuthenticationProvider
    {
        bool Authenticate(NamePasswordCredential credential, out IIdentity identity);
        /// <summary>
        /// The credentials table holds UserName and Password.
        /// </summary>
        bool Authenticate(Hashtable credentials, out IIdentity identity);
    }

    /// <summary>
    /// Users, roles and organizational units of the directory.
    /// </summary>
    public interface IRolesProvider
    {
        string GetOu(string userName);
        RoleInfo[] GetAllRoles();
        UserInfo[] GetAllUsers();
    }

    public class NamePasswordCredential
    {
        private string _account;
        private string _password;

        public NamePasswordCredential(string account, string password)
        {
            _account = account;
            _password = password;
        }

        public string Account { get { return _account; } }
        public string Password { get { return _password; } }
    }

    /// <summary>
    /// The provider whose type the AuthenticationProvider setting names.
    /// </summary>
    public static class AuthenticationFactory
    {
        public static IAuthenticationProvider GetAuthenticationProvider()
        {
            return (IAuthenticationProvider)Activator.CreateInstance(
                Type.GetType(ConfigurationManager.ServiceAppSettings["AuthenticationProvider"], true));
        }
    }

    /// <summary>
    /// The provider whose type the RolesProvider setting names.
    /// </summary>
    public static class RolesFactory
    {
        public static IRolesProvider GetRolesProvider()
        {
            return (IRolesProvider)Activator.CreateInstance(
                Type.GetType(ConfigurationManager.ServiceAppSettings["RolesProvider"], true));
        }
    }
}

namespace cyteTra.Security.Roles
{
    [Serializable]
    public class UserInfo
    {
        private string _userName;
        private string _ou;

        public UserInfo(string userName, string ou)
        {
            _userName = userName;
            _ou = ou;
        }

        public string UserName { get { return _userName; } }
        public string OU { get { return _ou; } }
    }

    [Serializable]
    public class RoleInfo
    {
        private string _roleName;

        public RoleInfo(string roleName)
        {
            _roleName = roleName;
        }

        public string RoleName { get { return _roleName; } }
    }
}
