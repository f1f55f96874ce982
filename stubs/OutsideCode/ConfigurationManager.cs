// Stand-in for Infoworld.Configuration, outside code the project reads its service settings through.
// It hands on to System.Configuration's appSettings of the running program.
using System.Collections.Specialized;

namespace Infoworld.Configuration
{
    public static class ConfigurationManager
    {
        public static NameValueCollection ServiceAppSettings
        {
            get { return System.Configuration.ConfigurationManager.AppSettings; }
        }
    }
}
