/*
 * Loads and saves the child entities that an external relation links to a parent entity.
 * LoadRelation fetches children by copying the parent's ParentField value into the child manager's
 * ChildParamField parameter, then attaches the resulting wrapper to the parent. Save deletes
 * children before a deleted parent and saves children after an added or modified parent.
 */
using System;
using cyteTra.Common;
namespace cyteTra.MiddleTier
{
	class ChildToParentExternalRelation : ExternalRelation
	{
		internal ChildToParentExternalRelation(IRelationMetadata relMetadata, IEntityBase parentEntity) : base(relMetadata, parentEntity)
		{
		}

		protected override void LoadRelation()
		{
			// A newly added parent has no stored children yet, so an empty wrapper is used and no
			// query runs.
			if (this._parentEntity.State == EntityState.Added)
				_wrapper = new EntityBaseWrapper(this._relMetadata.Child.Name);
			else
			{
				IEntityManager childManager = MTServices.Instance[_relMetadata.Child.Name];
				IEntityBase childParams = childManager.Parameters;
				if(!childParams.Fields.ContainsKey(this._relMetadata.ChildParamField))
				{
					throw new System.Exception("Referenced entity " + this._relMetadata.Child.Name +
						" parameter collection does not contain " + this._relMetadata.ChildParamField +
						" field");
				}
				childParams.Fields[this._relMetadata.ChildParamField].Value = this._parentEntity.Fields[this._relMetadata.ParentField].Value;
				_wrapper = (EntityBaseWrapper)((BaseEntityManager)childManager).GetEntities(childParams, this._parentEntity._sessionID);
			}
			_wrapper.SetAsChild(this._parentEntity, this);


		}

		public override void Save(bool beforeParent)
		{
			// Unloaded children are loaded first so the delete covers them.
			if (this._parentEntity.State == EntityState.Deleted && beforeParent)
			{
				if (!this.IsCollectionLoaded)
					this.LoadRelation();
				this._wrapper.DoDelete();
			}
			else if (this._parentEntity.State == EntityState.Added || this._parentEntity.State == EntityState.Modified)
			{
				// Runs only after the parent is saved; added children get the parent's ParentField
				// value in their ChildField, and a never-loaded collection is skipped.
				if (!beforeParent && this.IsCollectionLoaded)
				{
					foreach (IEntityBase child in this._wrapper.ChildList)
					{
						if (child.State == EntityState.Added)
							child.Fields[this._relMetadata.ChildField].Value = this._parentEntity.Fields[this._relMetadata.ParentField].Value;
					}
					this._wrapper.DoSave();
				}
			}
		}
	}
}
