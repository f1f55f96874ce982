using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cyteTra.Tests
{
    // Each client program and the server program run in an application domain of their own, with
    // their own settings and statics; calls between them go over TCP remoting on 127.0.0.1.
    public static class Domains
    {
        static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        static Runner _server, _alice, _bob;

        static Runner Create(string name, string config)
        {
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = BaseDirectory;
            setup.ConfigurationFile = Path.Combine(BaseDirectory, config);
            AppDomain domain = AppDomain.CreateDomain(name, null, setup);
            return (Runner)domain.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName);
        }

        /// <summary>
        /// The server program, started once with the tests' settings.
        /// </summary>
        public static void StartServer()
        {
            if (_server != null)
                return;
            _server = Create("server", "cyteTra.Tests.dll.config");
            _server.Run(() => { cyteTra.Server.Program.Start(); return null; });
        }

        public static Runner Alice
        {
            get { StartServer(); return _alice ?? (_alice = Create("alice", "remote.config")); }
        }

        public static Runner Bob
        {
            get { StartServer(); return _bob ?? (_bob = Create("bob", "remote.config")); }
        }
    }

    public class Runner : MarshalByRefObject
    {
        public object Run(Func<object> action)
        {
            return action();
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
