using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cyteTra.Tests
{
    // Each client program and the server program run in an application domain of their own, with
    // their own settings and statics; calls between them go over TCP remoting on 127.0.0.1.
    public static class Domains
    {
        static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        static Runner _database, _server, _alice, _bob;

        public static Runner Create(string name, string config)
        {
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = BaseDirectory;
            setup.ConfigurationFile = Path.Combine(BaseDirectory, config);
            AppDomain domain = AppDomain.CreateDomain(name, null, setup);
            return (Runner)domain.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName);
        }

        /// <summary>
        /// The SQL Server stand-in on 127.0.0.1:14331, started once on a new database.
        /// </summary>
        public static void StartDatabase()
        {
            if (_database != null)
                return;
            _database = Create("database", "SqlServerStandIn.exe.config");
            string[] args = { "Port=14331", "Database=" + Path.Combine(Path.GetTempPath(), "cytetra-tests-" + Guid.NewGuid() + ".db"),
                "Schema=" + Path.Combine(BaseDirectory, "schema.sql") };
            Runner database = _database;
            Thread thread = new Thread(() => database.Execute("SqlServerStandIn.exe", args));
            thread.IsBackground = true;
            thread.Start();
            for (int i = 0; ; i++)
            {
                try
                {
                    using (TcpClient client = new TcpClient())
                        client.Connect("127.0.0.1", 14331);
                    return;
                }
                catch (SocketException)
                {
                    if (i == 100)
                        throw;
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// The server program, started once with the tests' settings.
        /// </summary>
        public static void StartServer()
        {
            StartDatabase();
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

        /// <summary>
        /// Runs a program of the application folder in this domain, until it ends.
        /// </summary>
        public void Execute(string program, string[] args)
        {
            AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program), args);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
