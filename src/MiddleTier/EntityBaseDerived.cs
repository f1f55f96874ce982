using System;

namespace cyteTra.MiddleTier
{
    /// <summary>
    /// Root entity metadata that answers with another root entity's metadata; subclasses change
    /// what differs.
    /// </summary>
    internal abstract class RootEntityMetadataDecorator : IRootEntityMetadata
    {
        protected abstract IRootEntityMetadata Inner { get; }

        public string Name { get { return Inner.Name; } }
        public string FullPath { get { return Inner.FullPath; } }
        public bool Cached { get { return Inner.Cached; } }
        public bool ReadOnly { get { return Inner.ReadOnly; } }
        public bool Logged { get { return Inner.Logged; } }
        public string IDName { get { return Inner.IDName; } }
        public string IdentityField { get { return Inner.IdentityField; } }
        public virtual IFieldCollectionMetadata Fields { get { return Inner.Fields; } }
        public IRelationCollectionMetadata Relations { get { return Inner.Relations; } }
        public IReferenceCollectionMetadata References { get { return Inner.References; } }
        public Type DTO { get { return Inner.DTO; } }
        public Type COType { get { return Inner.COType; } }
        public Type BOType { get { return Inner.BOType; } }
        public IParameterMetadata Parameter { get { return Inner.Parameter; } }
        public Type PersistenceManagerType { get { return Inner.PersistenceManagerType; } }
        public string BOServerName { get { return Inner.BOServerName; } }
        public string MainDataTable { get { return Inner.MainDataTable; } }
        public IBaseEntityMetadata BaseEntity { get { return Inner.BaseEntity; } }
        public string[] DataSetSaveOrder { get { return Inner.DataSetSaveOrder; } }
        public bool BulkErrorReporting { get { return Inner.BulkErrorReporting; } }
    }

    /// <summary>
    /// The base entity named by a BaseEntityAttribute: that entity's metadata, found by name when
    /// first read, with the fields that join it to the derived entity.
    /// </summary>
    internal class BaseEntityMetadata : RootEntityMetadataDecorator, IBaseEntityMetadata
    {
        private BaseEntityAttribute _attr;
        private IRootEntityMetadata _base;

        internal BaseEntityMetadata(BaseEntityAttribute attr)
        {
            _attr = attr;
        }

        protected override IRootEntityMetadata Inner
        {
            get
            {
                if (_base == null)
                    _base = (IRootEntityMetadata)MTServices.Instance[_attr.BaseEntityName].Metadata;
                return _base;
            }
        }

        public string BaseFieldName { get { return _attr.BaseFieldName; } }
        public string DerivedFieldName { get { return _attr.DerivedFieldName; } }
    }

    internal static class EntityBaseDerived
    {
        /// <summary>
        /// A derived entity seen with its base's fields: the base entity's fields, then the derived
        /// entity's own; everything else is the derived entity's.
        /// </summary>
        internal class MetadataAdapter : RootEntityMetadataDecorator
        {
            private IRootEntityMetadata _derived;
            private IFieldCollectionMetadata _fields;

            internal MetadataAdapter(IBaseEntityMetadata baseMetadata, IRootEntityMetadata derivedMetadata)
            {
                _derived = derivedMetadata;
                _fields = new FieldCollectionMetadata(baseMetadata.Fields, derivedMetadata.Fields);
            }

            protected override IRootEntityMetadata Inner { get { return _derived; } }

            public override IFieldCollectionMetadata Fields { get { return _fields; } }
        }
    }
}
