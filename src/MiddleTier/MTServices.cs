using System;
using System.Collections.Generic;
using System.Linq;
using Infoworld.Configuration;
using cyteTra.Common;

namespace cyteTra.MiddleTier
{
    /// <summary>
    /// Finds an entity's manager among the module managers that the ModuleManagers setting names
    /// (type names separated by ';'). Each is given the DefaultServer setting as its BOServerName.
    /// </summary>
    public class MTServices : IMiddleTierServices
    {
        private static MTServices _instance;
        private static readonly object _sync = new object();

        /// <summary>
        /// The DMServer URL (tcp:// or http://), or anything else when the server runs in-process.
        /// </summary>
        internal string _defaultServer;
        private List<IMTModuleManager> _modules = new List<IMTModuleManager>();

        private MTServices()
        {
            _defaultServer = ConfigHelper.DefaultServer;
            string names = ConfigurationManager.ServiceAppSettings["ModuleManagers"] ?? "";
            foreach (string name in names.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                IMTModuleManager module = (IMTModuleManager)Activator.CreateInstance(Type.GetType(name.Trim(), true));
                module.BOServerName = _defaultServer;
                _modules.Add(module);
            }
        }

        public static MTServices Instance
        {
            get
            {
                lock (_sync)
                {
                    if (_instance == null)
                        _instance = new MTServices();
                    return _instance;
                }
            }
        }

        public IEntityManager this[string EntityName]
        {
            get
            {
                foreach (IMTModuleManager module in _modules)
                    if (module.EntityList.Contains(EntityName))
                        return module[EntityName];
                throw new Exception("Cannot find Entity with the name : " + EntityName);
            }
        }
    }
}
