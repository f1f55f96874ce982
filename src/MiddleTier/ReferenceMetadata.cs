using System;

namespace cyteTra.MiddleTier
{
    /// <summary>
    /// This class contains the definition of a reference.
    /// </summary>
    internal class ReferenceMetadata : IReferenceMetadata
    {
        /// <summary>
        /// _cm starts null. It is resolved by name through MTServices the first time Child is read.
        /// </summary>
        internal IEntityMetadata _pm; // parent type
        internal IEntityMetadata _cm; // child type

        internal string _referenceName;
        internal string _refEntityName;
        internal string _referenceParamName;
        internal string _childField;
        internal string _parentField;        
        internal PersistenceOptions  _persistenceOptions;

        // set by constructors
        internal ReferenceMetadata(IEntityMetadata pm, ReferenceAttribute attr)
        {
            // A missing reference name becomes an empty string, so Name is never null. The other
            // attribute values are copied as given.
            _referenceName = attr.ReferenceName == null ? "" : attr.ReferenceName;
            _refEntityName = attr.ReferencedEntityName;
            _pm = pm;
            _childField = attr.ReferencedFieldName;
            _parentField = attr.ParentFieldName;
            _referenceParamName = attr.ReferencedParamFieldName;
            _persistenceOptions = attr.PersistenceOptions;
        }

        #region IReferenceMetadata Members

        /// <summary>
        /// Reference Name
        /// </summary>
        public string Name
        {
            get
            {
                return _referenceName;
            }
        }

        /// <summary>
        /// Parent Entity Type
        /// </summary>
        public IEntityMetadata Parent
        {
            get
            {
                return _pm;
            }
        }

        /// <summary>
        /// Child Entity Type
        /// </summary>
        public IEntityMetadata Child
        {
            get
            {
                // Resolved lazily, so the referenced entity does not have to be registered when
                // this metadata is built.
                if (_cm == null)
                    _cm = MTServices.Instance[_refEntityName].Metadata;

                return _cm;
            }
        }

        /// <summary>
        /// Parent property to point to getting the value of the child's (Referenced) type.
        /// </summary>
        public string ParentField
        {
            get { return _parentField; }
        }

        /// <summary>
        /// The child field name
        /// Note: This is currently assumed to only allow a single field name!
        /// As long as we have one field to represent a complex key here, this will work
        /// with easy UI integration (property mapping)
        /// </summary>
        public string ChildField
        {
            get { return _childField; }
        }

        public string ChildParamField
        {
            get { return _referenceParamName; }
        }

        public PersistenceOptions PersistenceOptions
        {
            get { return _persistenceOptions; }
        }

        #endregion
    }
}
