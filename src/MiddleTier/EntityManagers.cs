using System;
using cyteTra.Common;

namespace cyteTra.MiddleTier
{
    /// <summary>
    /// The client's manager of one entity type. Its persistence manager is the read-only client one
    /// that the metadata names, else the server's GeneralPersistenceManager, in-process when the
    /// server is local, else over remoting; each manager keeps its own, since that one keeps the
    /// sessions it served.
    /// </summary>
    internal class ClientEntityManager : BaseEntityManager
    {
        private IPersistenceManager _persistenceManager;

        internal ClientEntityManager(Type entityDSType)
            : base(new RootEntityMetadata(entityDSType))
        {
        }

        internal override IPersistenceManager PersistenceManager
        {
            get
            {
                if (_persistenceManager == null)
                {
                    if (typeof(ClientPersistenceManager).IsAssignableFrom(_metadata.PersistenceManagerType))
                        _persistenceManager = (IPersistenceManager)Activator.CreateInstance(_metadata.PersistenceManagerType, true);
                    else if (ConfigHelper.IsLocalServer)
                        _persistenceManager = new GeneralPersistenceManager();
                    else
                        _persistenceManager = (IPersistenceManager)Activator.CreateInstance(typeof(GeneralPersistenceManager), null,
                            new object[] { new System.Runtime.Remoting.Activation.UrlAttribute(ServerUrl) });
                }
                return _persistenceManager;
            }
        }

        /// <summary>
        /// The server program's URL: DefaultServer without the object's name, e.g.
        /// tcp://127.0.0.1:8085 for tcp://127.0.0.1:8085/DMServer.
        /// </summary>
        private string ServerUrl
        {
            get
            {
                string server = MTServices.Instance._defaultServer;
                return server.Substring(0, server.LastIndexOf('/'));
            }
        }

        protected internal override Type GetEntityType(IContainedEntityMetadata md)
        {
            return md.COType;
        }
    }

    /// <summary>
    /// The server's manager of one entity type: its entities are the business classes, and it
    /// loads and saves through the persistence manager the metadata names.
    /// </summary>
    internal class ServerEntityManager : BaseEntityManager
    {
        private IPersistenceManager _persistenceManager;

        internal ServerEntityManager(IRootEntityMetadata metadata)
            : base(metadata)
        {
        }

        internal override IPersistenceManager PersistenceManager
        {
            get
            {
                if (_persistenceManager == null)
                    _persistenceManager = (IPersistenceManager)Activator.CreateInstance(_metadata.PersistenceManagerType, true);
                return _persistenceManager;
            }
        }

        /// <summary>
        /// An entity without a business class is a plain EntityBase.
        /// </summary>
        protected internal override Type GetEntityType(IContainedEntityMetadata md)
        {
            return md.BOType ?? typeof(EntityBase);
        }
    }
}
