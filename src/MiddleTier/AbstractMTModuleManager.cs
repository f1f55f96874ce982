/*
 * Finds the entities a business-object module offers and hands out one manager per entity. Setting
 * BOServerName to a new value scans the concrete subclass's assembly for exported DataSet
 * subclasses marked with EntityNameAttribute, and records each name and its type. EntityList reads
 * the names lazily and adds, once per scan, any extra names a subclass returns from OnGetEntities.
 * The indexer builds a ClientEntityManager from a recorded type on first request and caches it.
 * Until BOServerName has been set, the type map is empty and lookups of uncached names throw.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace cyteTra.MiddleTier
{
    /// <summary>
    /// Provides an abstract base-class that controls all <see cref="IEntityManager"/>s in a particular
    /// Business object instance.
    /// </summary>
    public abstract class AbstractMTModuleManager : IMTModuleManager
    {
        protected internal string
            _boServerName;
        /// <summary>
        /// Caches one manager per entity name, created by the indexer on first lookup; the capacity
        /// of 2 only presizes the dictionary and limits nothing.
        /// </summary>
        private Dictionary<string, IEntityManager> _dict = new Dictionary<string, IEntityManager>(2);
        private List<string> _entityNames = new List<string>();
        private Dictionary<string, Type> _entityTypes = new Dictionary<string, Type>();
        private bool _loaded = false;
        /// <summary>
        /// Only the first EntityNameAttribute on a type counts. If two types carry the same entity
        /// name, Dictionary.Add throws ArgumentException partway through the scan.
        /// </summary>
        private void Initialize()
        {
            Assembly asm = this.GetType().Assembly;
            // A rescan starts over, and the names from OnGetEntities are read again.
            _entityNames.Clear();
            _entityTypes.Clear();
            _loaded = false;
            foreach (Type t in asm.GetExportedTypes())
            {
                if (t.IsSubclassOf(typeof(DataSet)))
                {
                    EntityNameAttribute[] attrs = (EntityNameAttribute[])
                        t.GetCustomAttributes(typeof(EntityNameAttribute), false);
                    if (attrs.Length > 0)
                    {
                        _entityNames.Add(attrs[0].EntityName);
                        _entityTypes.Add(attrs[0].EntityName, t);
                    }
                   
                }
            }
        }

        public string BOServerName
        {
            get { return _boServerName; }
            set
            {
                // Assigning the current value again skips the rescan. The field starts null, so
                // the first assignment of any non-null name is the one that fills the type map.
                if (_boServerName != value)
                {
                    _boServerName = value;
                    Initialize();
                }
            }
        }

        public IEnumerable<string> EntityList
        {
            get
            {
                // Lazy loading to load entities from varied resources.
                if (!_loaded)
                {
                    _loaded = true;
                    // Names supplied here appear in EntityList but get no entry in the type map,
                    // so the indexer throws for them unless a manager is already cached under that
                    // name.
                    string[] internalList = OnGetEntities();
                    if (internalList != null)
                        _entityNames.AddRange(internalList);
                }
                return _entityNames;
            }
        }

        /// <summary>
        /// To get entity list dynamically from different resources.
        /// </summary>
        protected virtual string[] OnGetEntities()
        {
            return null;
        }

        public IEntityManager this[string EntityName]
        {
            get
            {
                // The cache is checked first, so a manager cached before a rescan is still
                // returned after it. Otherwise the type recorded by Initialize is wrapped in a new
                // ClientEntityManager; an unknown name throws a plain Exception.
                if (_dict.ContainsKey(EntityName))
                    return _dict[EntityName];

                if (!_entityTypes.ContainsKey(EntityName))
                    throw new Exception(
                        "Cannot find Entity with the name : " + EntityName);

                IEntityManager val = new ClientEntityManager(_entityTypes[EntityName]);
                _dict[EntityName] = val;
                return val;
            }
        }
    }
}
