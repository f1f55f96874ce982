using System;
using System.Linq;

using cyteTra.Common;

namespace cyteTra.MiddleTier
{
    /// <summary>
    /// A relation that does not point to the local entity table/field but pulls the data from another
    /// source - probably a proxied entity
    ///  We cannot derive from Relation(not sealed)
    /// Also this will mean loading this relation on demand always since the EntityBaseWrapper caches getter
    /// overrides
    /// </summary>
    internal abstract class ExternalRelation : IRelationInternal
    {
        protected IRelationMetadata _relMetadata;
        protected EntityBase _parentEntity;
        protected EntityBaseWrapper _wrapper;        

        public abstract void Save(bool beforeParent);
        protected abstract void LoadRelation();        

        /// <summary>
        /// The parent must be an EntityBase; the cast throws otherwise.
        /// </summary>
        internal ExternalRelation(IRelationMetadata relMetadata, IEntityBase parentEntity)
        {
            _relMetadata = relMetadata;
            _parentEntity = (EntityBase)parentEntity;
        }

        #region IRelation Members
        /// <summary>
        /// The wrapper is built lazily by LoadRelation on first access. Subclasses must set
        /// _wrapper there, or this getter dereferences null.
        /// </summary>
        public IEntityCollection Entities
        {
            get
            {
                if (_wrapper == null)
                    LoadRelation();

                return _wrapper.ChildList;
            }
        }

        public IRelationMetadata Metadata
        {
            get { return _relMetadata; }
        }

        public void Delete()
        {
        }

        public void Destroy()
        {
        }
        #endregion
        private EntityBaseWrapper.TableAdapter EntityCollection
        {
            get 
            {
                if (_wrapper == null)
                    LoadRelation();

                return _wrapper._tableAdapter; 
            } 
        }

        public override string ToString()
        {
            return _relMetadata.Child.Name;
        }
        #region IEntityBase members

        /// <summary>
        /// Returns whether the collection is loaded
        /// </summary>
        protected bool IsCollectionLoaded
        {
            get { return (_wrapper != null); }
        }       

        /// <summary>
        /// Called after parent get()'s
        /// </summary>
        public void OnGet()
        {
            // reload for active sessions
            if (!IsCollectionLoaded)
            {
                // With nothing loaded and no active session, OnGet does nothing instead of
                // triggering a load.
                if (_parentEntity._sessionID == Guid.Empty) // if not loaded and is not in active session, ignore
                    return;

                LoadRelation();
            }
            // _tableAdapter can be null even when the wrapper exists, so every hook checks it.
            if (_wrapper._tableAdapter != null)
                _wrapper._tableAdapter.OnGet();
        }

        public void OnValidating(CancelMessageEventArgs cea)
        {
            // The validation, save and reset hooks skip relations that were never loaded.
            if (!IsCollectionLoaded)
                return;

            if (_wrapper._tableAdapter != null)
                _wrapper._tableAdapter.OnValidating(cea); 
        }

        public void OnSaving()
        {
            if (!IsCollectionLoaded)
                return;

            if (_wrapper._tableAdapter != null)
                _wrapper._tableAdapter.OnSaving();
        }

        public void OnSaved()
        {
            if (!IsCollectionLoaded)
                return;

            if (_wrapper._tableAdapter != null)
                _wrapper._tableAdapter.OnSaved();
        }

        public void ResetChanged()
        {
            if (!IsCollectionLoaded)
                return;

            if (_wrapper._tableAdapter != null)
                _wrapper._tableAdapter.resetChanged(); 
        }        
        #endregion        
    }
}
