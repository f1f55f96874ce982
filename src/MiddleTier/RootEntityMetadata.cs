/*
 * Builds an entity's metadata from the custom attributes on its typed DataSet class, creating an
 * instance of that class to read the table schema. Fields, parameter and base entity are read in
 * the constructor, while relations and references are built on first access. Lookups that take an
 * entity name (COClass, BOClass, identity field) treat "" or a null attribute name as the root, so
 * ContainedEntityMetadata for child tables hands those lookups to its root. When serialized, only
 * the DataSet type is sent, and MetadataReference builds a new RootEntityMetadata from it on
 * arrival. EntityWrapperMetadata presents a root entity as the single child of one relation, with
 * no fields or references of its own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Serialization;
using cyteTra.Common;
using cyteTra.Persistence;

namespace cyteTra.MiddleTier
{
    /// <summary>
    /// An entity read from the attributes of its DataSet type. It crosses remoting as that type
    /// alone and is read again on the other side.
    /// </summary>
    [Serializable]
    internal class RootEntityMetadata : IRootEntityMetadata, ISerializable
    {
        /// <summary>
        /// The typed DataSet class that every attribute-based property reads; it is the only value
        /// written when this object is serialized.
        /// </summary>
        internal Type _dto;
        private string _name;
        private string _mainDataTable;
        private DataTable _mainTable;
        private IParameterMetadata _parameter;
        private IFieldCollectionMetadata _fields;
        private IRelationCollectionMetadata _relations;
        private IReferenceCollectionMetadata _references;
        private IBaseEntityMetadata _baseEntity;
        /// <summary>
        /// The entities of this DataSet's tables, by table name, this one included.
        /// </summary>
        internal Dictionary<string, IContainedEntityMetadata> MetadataList = new Dictionary<string, IContainedEntityMetadata>();

        internal RootEntityMetadata(Type entityDSType)
        {
            _dto = entityDSType;
            EntityNameAttribute[] names = Attributes<EntityNameAttribute>();
            // Without an EntityNameAttribute the type's own name is used, e.g. a type OrderDS
            // gives the name "OrderDS".
            _name = names.Length > 0 ? names[0].EntityName : entityDSType.Name;
            // The true argument allows a non-public constructor; the instance is used only to read
            // table schemas.
            DataSet ds = (DataSet)Activator.CreateInstance(entityDSType, true);
            MainDataTableAttribute[] main = Attributes<MainDataTableAttribute>();
            // The main table is the one the MainDataTable attribute names, or else the DataSet's
            // first table.
            _mainDataTable = main.Length > 0 ? main[0].MainDataTable : ds.Tables[0].TableName;
            _mainTable = ds.Tables[_mainDataTable];
            _parameter = new ParameterMetadata(entityDSType, _name);
            _fields = new FieldCollectionMetadata(_mainTable);
            // Registers the root under its main table name, so a lookup by table name finds it
            // beside the child entities.
            MetadataList[_mainDataTable] = this;
            BaseEntityAttribute[] baseEntity = Attributes<BaseEntityAttribute>();
            // Only the first matching attribute is used, as in IDName, PersistenceManagerType and
            // DataSetSaveOrder.
            if (baseEntity.Length > 0)
                _baseEntity = new BaseEntityMetadata(baseEntity[0]);
        }

        internal T[] Attributes<T>()
        {
            // The true argument also takes attributes declared on base classes of the DataSet
            // type.
            return (T[])(object)_dto.GetCustomAttributes(typeof(T), true);
        }

        /// <summary>
        /// The COClass of the given entity name; "" is the root's own.
        /// </summary>
        internal Type COTypeOf(string entityName)
        {
            // An attribute with a null EntityName counts as "", so it applies to the root; the
            // first match wins, and with no match EntityBase is the default.
            foreach (COClassAttribute attr in Attributes<COClassAttribute>())
                if ((attr.EntityName ?? "") == entityName)
                    return attr.COType;
            return typeof(EntityBase);
        }

        internal Type BOTypeOf(string entityName)
        {
            foreach (BOClassAttribute attr in Attributes<BOClassAttribute>())
                if ((attr.EntityName ?? "") == entityName)
                    return attr.BOType;
            // With no matching attribute the entity has no business class, which Util.HasBODefined
            // reads through BOType being null.
            return null;
        }

        internal string IdentityFieldOf(string entityName)
        {
            foreach (IdentityFieldAttribute attr in Attributes<IdentityFieldAttribute>())
                if ((attr.EntityName ?? "") == entityName)
                    return attr.IdentityField;
            return null;
        }

        #region IRootEntityMetadata
        public string Name { get { return _name; } }
        public string FullPath { get { return _name; } }
        /// <summary>
        /// These flags read the attributes again on every access instead of storing the result.
        /// </summary>
        public bool Cached { get { return Attributes<CachedAttribute>().Length > 0; } }
        public bool ReadOnly { get { return Attributes<ReadOnlyAttribute>().Length > 0; } }
        public bool Logged { get { return Attributes<LoggedAttribute>().Length > 0; } }
        public bool BulkErrorReporting { get { return Attributes<BulkErrorReportingAttribute>().Length > 0; } }

        public string IDName
        {
            get
            {
                IDNameAttribute[] attrs = Attributes<IDNameAttribute>();
                // Without an IDNameAttribute this is the main table's first column, the same
                // column ID falls back to when the table has no primary key.
                return attrs.Length > 0 ? attrs[0].IDName : _mainTable.Columns[0].ColumnName;
            }
        }

        public string IdentityField { get { return IdentityFieldOf(""); } }
        public Type DTO { get { return _dto; } }
        public Type COType { get { return COTypeOf(""); } }
        public Type BOType { get { return BOTypeOf(""); } }
        public IParameterMetadata Parameter { get { return _parameter; } }

        public Type PersistenceManagerType
        {
            get
            {
                PersistenceManagerAttribute[] attrs = Attributes<PersistenceManagerAttribute>();
                return attrs.Length > 0 ? attrs[0].PersistenceManagerType : typeof(DatabasePersistenceManager);
            }
        }

        /// <summary>
        /// Read from configuration on each access, so it is not carried with the metadata.
        /// </summary>
        public string BOServerName { get { return ConfigHelper.DefaultServer; } }
        public string MainDataTable { get { return _mainDataTable; } }
        public IBaseEntityMetadata BaseEntity { get { return _baseEntity; } }

        public string[] DataSetSaveOrder
        {
            get
            {
                DataSetSaveOrderAttribute[] attrs = Attributes<DataSetSaveOrderAttribute>();
                // Null when the DataSet type has no DataSetSaveOrder attribute.
                return attrs.Length > 0 ? attrs[0].TableNames : null;
            }
        }

        public IFieldCollectionMetadata Fields { get { return _fields; } }

        /// <summary>
        /// Built on first use, since an external relation reads the other entity's metadata, which
        /// may relate back to this one.
        /// </summary>
        public IRelationCollectionMetadata Relations
        {
            get
            {
                if (_relations == null)
                {
                    // Relations of the main table come first, followed by one
                    // ExternalRelationMetadata for each ChildEntityAttribute; the field is set
                    // only after all are added.
                    RelationCollectionMetadata relations = new RelationCollectionMetadata(_mainTable, this, this);
                    foreach (ChildEntityAttribute attr in Attributes<ChildEntityAttribute>())
                        relations.Add(new ExternalRelationMetadata(this, attr));
                    _relations = relations;
                }
                return _relations;
            }
        }

        public IReferenceCollectionMetadata References
        {
            get
            {
                if (_references == null)
                {
                    ReferenceCollectionMetadata references = new ReferenceCollectionMetadata();
                    foreach (ReferenceAttribute attr in Attributes<ReferenceAttribute>())
                        references.Add(new ReferenceMetadata(this, attr));
                    _references = references;
                }
                return _references;
            }
        }
        #endregion

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // SetType makes the formatter write a MetadataReference in place of this class,
            // holding only the DataSet type.
            info.SetType(typeof(MetadataReference));
            info.AddValue("DTO", _dto);
        }

        /// <summary>
        /// What arrives for a RootEntityMetadata: the DataSet type, read again into metadata.
        /// </summary>
        [Serializable]
        private sealed class MetadataReference : IObjectReference, ISerializable
        {
            private Type _dto;

            /// <summary>
            /// Called by the formatter on the receiving side to read back the DataSet type.
            /// </summary>
            private MetadataReference(SerializationInfo info, StreamingContext context)
            {
                _dto = (Type)info.GetValue("DTO", typeof(Type));
            }

            public object GetRealObject(StreamingContext context)
            {
                // Each deserialized reference builds a new instance, so the receiving side must be
                // able to create the DataSet type and read its attributes.
                return new RootEntityMetadata(_dto);
            }

            public void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                info.AddValue("DTO", _dto);
            }
        }
    }

    /// <summary>
    /// A child table's entity inside a root entity's DataSet.
    /// </summary>
    internal class ContainedEntityMetadata : IContainedEntityMetadata
    {
        private DataTable _table;
        private IEntityMetadata _parent;
        private RootEntityMetadata _root;
        private IFieldCollectionMetadata _fields;
        private IRelationCollectionMetadata _relations;

        internal ContainedEntityMetadata(DataTable table, IEntityMetadata parent, RootEntityMetadata root)
        {
            _table = table;
            _parent = parent;
            _root = root;
            // A child's fields come from its own table, and its relations are built lazily from
            // that table, with the root passed on so deeper children can use its lookups.
            _fields = new FieldCollectionMetadata(table);
        }

        public string Name { get { return _table.TableName; } }
        /// <summary>
        /// For example, a table "Lines" under the root "Order" gives "Order.Lines", and a table
        /// below it adds another segment.
        /// </summary>
        public string FullPath { get { return _parent.FullPath + "." + Name; } }
        /// <summary>
        /// Child entities are never cached, read-only or logged; these values are fixed rather than
        /// read from attributes.
        /// </summary>
        public bool Cached { get { return false; } }
        public bool ReadOnly { get { return false; } }
        public bool Logged { get { return false; } }
        /// <summary>
        /// Always the child table's first column, since there is no IDName lookup for children.
        /// </summary>
        public string IDName { get { return _table.Columns[0].ColumnName; } }
        /// <summary>
        /// Per-child settings are attributes on the root's DataSet type, matched by this table
        /// name.
        /// </summary>
        public string IdentityField { get { return _root.IdentityFieldOf(Name); } }
        public Type DTO { get { return _root.DTO; } }
        public Type COType { get { return _root.COTypeOf(Name); } }
        public Type BOType { get { return _root.BOTypeOf(Name); } }
        public IFieldCollectionMetadata Fields { get { return _fields; } }

        public IRelationCollectionMetadata Relations
        {
            get
            {
                if (_relations == null)
                    _relations = new RelationCollectionMetadata(_table, this, _root);
                return _relations;
            }
        }

        /// <summary>
        /// A new empty collection on each access, so child entities have no references.
        /// </summary>
        public IReferenceCollectionMetadata References { get { return new ReferenceCollectionMetadata(); } }
    }

    /// <summary>
    /// A list wrapper's metadata: one relation, named after the entity, whose child is the entity.
    /// </summary>
    internal class EntityWrapperMetadata : IEntityMetadata
    {
        private IRootEntityMetadata _entity;
        private RelationCollectionMetadata _relations = new RelationCollectionMetadata();

        internal EntityWrapperMetadata(IRootEntityMetadata entity)
        {
            _entity = entity;
            // The one relation is named after the entity ("" when its name is null), with this
            // wrapper as parent and the entity as child.
            _relations.Add(new RelationMetadata(entity.Name ?? "", this, entity, null));
        }

        public string Name { get { return _entity.Name; } }
        public string FullPath { get { return _entity.FullPath; } }
        public bool Cached { get { return _entity.Cached; } }
        public bool ReadOnly { get { return _entity.ReadOnly; } }
        public bool Logged { get { return _entity.Logged; } }
        public string IDName { get { return null; } }
        public string IdentityField { get { return null; } }
        /// <summary>
        /// A new collection over an empty table on each access, so the wrapper has no fields and an
        /// empty key.
        /// </summary>
        public IFieldCollectionMetadata Fields { get { return new FieldCollectionMetadata(new DataTable()); } }
        public IRelationCollectionMetadata Relations { get { return _relations; } }
        public IReferenceCollectionMetadata References { get { return new ReferenceCollectionMetadata(); } }
    }
}
