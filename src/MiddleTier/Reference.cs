#region  using directives

using System;
using System.Data;

using Infoworld.Configuration;

using cyteTra.Common;
using cyteTra.AdapterRepository;

#endregion

namespace cyteTra.MiddleTier {
	internal class Reference : IReferenceInternal {
		protected IReferenceMetadata _refMetadata;
		protected EntityBase		_parentEntity;
		protected EntityBase _entity;

		EntityChangedEventHandler<object> after;
		EntityChangingEventHandler<object> before;

		internal Reference(IReferenceMetadata refMetadata, IEntityBase parentEntity){
			_refMetadata = refMetadata;
			_parentEntity = (EntityBase)parentEntity;
			after = new EntityChangedEventHandler<object>(_entity_Changed);
			before = new EntityChangingEventHandler<object>(_entity_Changing);
		}

		#region IReference Members
		public IEntityBase Entity {
			get {
				if(!_referenceLoaded) loadReference();
				return _entity;
			}
			// Assigning marks the reference as loaded, so a later read never overwrites the
			// assigned entity with a database load. Null always clears the parent's key, which
			// may be set while the reference was never loaded.
			set {	
				_referenceLoaded = true;
				if (_entity == value && value != null)
					return;
				if(_entity != null){
					// A replacement must share the current entity's metadata; null is allowed and
					// clears the reference.
					if(value != null && _entity.Metadata != value.Metadata)
						throw new Exception("Invalid entity type! ");
					// The old entity is detached so its change events stop reaching the parent.
					_entity.SetAsChild(false, _parentEntity, after, before);
				}

				_entity = value as EntityBase;
				
				if(_entity != null){
					// The parent foreign key is copied from the child key so the two stay
					// consistent.
					_parentEntity.Fields[_refMetadata.ParentField].Value = _entity.Fields[_refMetadata.ChildField].Value;
					_entity.SetAsChild(true, _parentEntity, after, before);
				} else {
					_parentEntity.Fields[_refMetadata.ParentField].Value = null;
				}
			}
		}

		/// <summary>
		/// Called twice per save, before and after the parent; beforeParent tells the two passes
		/// apart.
		/// </summary>
		public void Save(bool beforeParent){
			// A cascade delete acts only in the pass after the parent, and only when the parent is
			// marked deleted.
			if((_refMetadata.PersistenceOptions & PersistenceOptions.CascadeDelete ) > 0
				&& _parentEntity.State == EntityState.Deleted && !beforeParent){
				if(!IsReferenceLoaded)
					//if we're doing an explicit delete on the parent, there was no
					//reason to autocascade load down deeper, just for the parent list
					//I dont think it would be appropriate data object behavior
					//if someone delete parent without loading children collections
					loadReference();
				// A parent without a foreign key value loads nothing, so there is nothing to
				// delete.
				if(_entity == null) 
					//no need to throw exception, dataset has been checked already
					return;
				_entity.DoDelete();
				return;
			}
			if(!IsReferenceLoaded)
				return;
			if(_entity == null)
				return;
			if(_parentEntity.State == EntityState.Added || _parentEntity.State == EntityState.Modified){
				//update the parent field before saving it, so that the parent
				//updates with the correct parent FK
				if(beforeParent && (_refMetadata.PersistenceOptions & PersistenceOptions.CascadeSave) > 0){
					//save
					_entity.DoSave(); 
					_parentEntity.Fields[_refMetadata.ParentField].Value = _entity.Fields[_refMetadata.ChildField].Value;
					//assign genereated keys, if they are generated during save
				}
			}
		}

		#endregion

		private void loadReference(){
			// Set first so that a missing foreign key does not trigger a reload on every access.
			_referenceLoaded = true;
			
			if(this._parentEntity.Fields[_refMetadata.ParentField].Value == null ||
				this._parentEntity.Fields[_refMetadata.ParentField].Value == System.DBNull.Value)
				//We have no reference id to load
				return;
			
			IEntityManager em = MTServices.Instance[_refMetadata.Child.Name];
			IEntityBase param = em.Parameters; //get params
			object val = _parentEntity.Fields[_refMetadata.ParentField].Value;
			if(val == null)
				return;
			if(!param.Fields.ContainsKey(_refMetadata.ChildParamField))
				throw new Exception("Referenced entity " 
					+ _refMetadata.Child.Name 
					+ " parameter collection does not contain "
					+ _refMetadata.ChildParamField + " field");
			param.Fields[_refMetadata.ChildParamField].Value = val;

			// The parent's session is reused so the child loads inside the same session.
			_entity = (EntityBase)((BaseEntityManager)em).GetEntity(param, _parentEntity._sessionID);
			// A foreign key that points to no row is an error, not an empty reference.
			if(_entity == null)
				throw new Exception("Exception when loading reference " 
					+ _refMetadata.Name + ".\nCould not find entity " + _refMetadata.Child.Name
					+ " with id:" + val);
			_entity.SetAsChild(true, _parentEntity, after, before);
		}

		#region IReference Members


		public IReferenceMetadata Metadata
		{
			get
			{
				return _refMetadata;
			}
		}

		#endregion

		#region ILink Members
		// Left for backward compatibility while we have legacy ILink/IReference APIs
		public void Delete()
		{
		}

		public void Destroy()
		{
		}

		#endregion

		public bool IsReferenceLoaded {
			get {return _referenceLoaded;}
		}

		bool _referenceLoaded;
		#region ILink Internal Members

		public void OnGet()
		{
			if(!IsReferenceLoaded){
				// During GetEntities the objects are only being built, so nothing is loaded from
				// the database.
				if(_parentEntity._sessionID == Guid.Empty) 
					//session id is empty when this call is made from inside of a GetEntities
					//call, in which case we're only deserializing the empty object, not
					//loading anything from the db.
					return;
				loadReference();
			}

			if(_entity != null)
				_entity.OnGet();
		}

		public void OnValidating(CancelMessageEventArgs cea)
		{
			// The cascading hooks skip references that were never loaded, so untouched children
			// are not fetched.
			if(!IsReferenceLoaded)
				return;
			if(_entity != null)
				_entity.OnValidating(cea);
		}

		public void OnSaving()
		{
			if(!IsReferenceLoaded)
				return;
			if(_entity != null)
				_entity.OnSaving();
		}

		public void OnSaved()
		{
			if(!IsReferenceLoaded)
				return;
			if(_entity != null)
				_entity.OnSaved();
		}

		public void ResetChanged()
		{
			if(!IsReferenceLoaded)
				return;
			if(_entity != null)
				_entity.resetChanged();
		}
		#endregion
		#region event handling
		private void _entity_Changing(IEntityBase source, EntityChangingEventArgs<object> e){
			EntityChangingEventArgs<IEntityBase> earg = 
				new EntityChangingEventArgs<IEntityBase>(_parentEntity, e, ChangeReason.ReferenceChanged);
			this._parentEntity.referenceChanging<IEntityBase>(_refMetadata.Name, earg);
			// A cancel from the parent's handlers is passed back so it blocks the child's change.
			e.Cancel = earg.Cancel;
		}
		private void _entity_Changed(IEntityBase source, EntityChangedEventArgs<object> e){
			this._parentEntity.referenceChanged<IEntityBase>(_refMetadata.Name, 
				new EntityChangedEventArgs<IEntityBase>(_parentEntity, e, ChangeReason.ReferenceChanged));
		}
		#endregion
	}
}
