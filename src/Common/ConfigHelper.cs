using System;
using Infoworld.Configuration;

namespace cyteTra.Common
{
    /// <summary>
    /// Settings shared by the client and the server.
    /// </summary>
    public static class ConfigHelper
    {
        /// <summary>
        /// The DefaultServer setting: the DMServer URL (tcp:// or http://), or anything else to run
        /// in-process.
        /// </summary>
        public static string DefaultServer
        {
            get { return ConfigurationManager.ServiceAppSettings["DefaultServer"] ?? ""; }
        }

        /// <summary>
        /// True when the server runs in this process: DefaultServer is no tcp or http URL.
        /// </summary>
        public static bool IsLocalServer
        {
            get
            {
                string server = DefaultServer.ToLower();
                return !server.StartsWith("tcp") && !server.StartsWith("http");
            }
        }

        /// <summary>
        /// True when the UseSecurityContext setting says the caller's security context is written
        /// to each database connection.
        /// </summary>
        public static bool UseSecurityContext
        {
            get { return string.Equals(ConfigurationManager.ServiceAppSettings["UseSecurityContext"], "true", StringComparison.OrdinalIgnoreCase); }
        }
    }
}
