using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using Infoworld.Configuration;
using cyteTra.DM;
using cyteTra.MiddleTier;

namespace cyteTra.Server
{
    /// <summary>
    /// The server program: publishes DMServer at tcp://127.0.0.1:Port/DMServer and the persistence
    /// manager that each client entity manager activates for itself, then runs until stopped.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start();
            Console.WriteLine("DMServer listening on 127.0.0.1:" + ConfigurationManager.ServiceAppSettings["Port"]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Registers the channel on 127.0.0.1 and the Port setting, and the published types.
        /// </summary>
        public static void Start()
        {
            Hashtable properties = new Hashtable();
            properties["port"] = int.Parse(ConfigurationManager.ServiceAppSettings["Port"]);
            properties["bindTo"] = "127.0.0.1";
            properties["machineName"] = "127.0.0.1";
            // Clients hand back references to server objects, such as a transaction, in their calls.
            BinaryServerFormatterSinkProvider serverFormatter = new BinaryServerFormatterSinkProvider();
            serverFormatter.TypeFilterLevel = TypeFilterLevel.Full;
            ChannelServices.RegisterChannel(new TcpChannel(properties, new BinaryClientFormatterSinkProvider(), serverFormatter), false);
            // Published objects live as long as a session may.
            LifetimeServices.LeaseTime = TimeSpan.FromSeconds(DMServer.TIMEOUTSES);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(DMServer), "DMServer", WellKnownObjectMode.Singleton);
            RemotingConfiguration.RegisterActivatedServiceType(typeof(GeneralPersistenceManager));
        }
    }
}
