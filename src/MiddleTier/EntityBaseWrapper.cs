/*
 * Wraps a root entity's DataSet so that the rows of its main table appear as one child collection
 * of entities, for EntityBaseParam models. Construction gets the manager and dataset, sets
 * metadata, picks the main table and builds a relation collection whose FalseRelationAdapter
 * creates the TableAdapter and installs it on the wrapper. The TableAdapter makes one entity per
 * row and relays child change events upward through relationChanging and relationChanged, to the
 * wrapper and then to the wrapper's parent. A save runs OnValidating to fill changedList, then
 * OnSaving and OnSaved over that list.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Data;
using System.Collections;
using System.Linq;
using cyteTra.MiddleTier;
using cyteTra.Common;

namespace cyteTra.MiddleTier
{
	#region EntityBaseWrapper

	// use just for EntityBaseParam models! 
	internal sealed class EntityBaseWrapper : EntityBase, IEntityListWrapper
	{
		internal DataTable _dataTable;
		internal EntityWrapperMetadata _wrapperMd;

		internal EntityBaseWrapper(string entityName)
		{
			// The cast throws InvalidCastException if the service registered under entityName is
			// not a BaseEntityManager; the wrapper then starts from that manager's empty dataset.
			BaseEntityManager bem = (BaseEntityManager)MTServices.Instance[entityName];
			DataSet ds = bem.GetEmptyDataset();
			Create(ds, bem);
		}

		internal EntityBaseWrapper(DataSet ds, BaseEntityManager bem)
		{
			Create(ds, bem);
		}

		private void Create(DataSet ds, BaseEntityManager bem)
		{
			SetMetadata(bem, (IRootEntityMetadata)bem.Metadata);
			// The main table is looked up by the name the root metadata gives, so the dataset must
			// contain a table of that name.
			_dataTable = ds.Tables[((IRootEntityMetadata)bem.Metadata).MainDataTable];
			dsData = ds;
			// Must follow the _dataTable assignment, because the FalseRelationAdapter constructor
			// builds the TableAdapter from that table.
			_relationCollAdapter = new RelationCollection(metadata.Name ?? "", new FalseRelationAdapter(this));
			_referenceCollAdapter = new ReferenceCollection();
		}

		/// <summary>
		/// Relies on Create having set _tableAdapter; the stored relation then replaces the
		/// fallback in TableAdapter.Relation.
		/// </summary>
		internal void SetAsChild(EntityBase parent, ChildToParentExternalRelation relation)
		{
			_parent = parent;
			_isRoot = false;
			_tableAdapter._relation = relation;
		}

		#region EntityWrapper implementacion

		/// <summary>
		/// Its constructor has a side effect: it builds a TableAdapter over every row of the
		/// wrapper's main table and stores it in the wrapper's _tableAdapter.
		/// </summary>
		internal class FalseRelationAdapter : AbstractRelationAdapter
		{
			internal FalseRelationAdapter(EntityBaseWrapper cobw) : 
				base(cobw.entityManager, cobw, cobw.metadata.Name ?? "")
			{
				/// creamos un archivo falso de la coleccion que necesitamos para listwrapper
				_ta = new TableAdapter(cobw._dataTable, cobw._dataTable.Rows, cobw.entityManager, 
					cobw.entityManager.Metadata, cobw);
				cobw._tableAdapter = _ta;
			}
		}

		// it is used only for the childs of the EntityBaseParam classes
		internal class TableAdapter : ReadOnlyListDictionary<ID, IEntityBase>, IEntityCollection
		{
			#region properties

			internal DataTable _dataTable;
			internal DataSet _dataSet;
			internal IContainedEntityMetadata _metadata;
			BaseEntityManager _entityManager;
			bool _changed;
			internal EntityBase _parent;
			internal IRelation _relation;
			bool _eventBlocked;

			/// <summary>
			/// Without an explicit relation, the first relation of _parent is returned.
			/// </summary>
			public IRelation Relation
			{
				get
				{
					if (_relation == null)
					{
						return _parent.Relations[0];
					}
					return _relation;
				}
			}
			/// <summary>
			/// changedList is rebuilt on each OnValidating; deletedList keeps removed entities
			/// whose rows had an Original version until OnSaved clears it.
			/// </summary>
			internal List<EntityBase> changedList = new List<EntityBase>();
			internal List<EntityBase> deletedList = new List<EntityBase>();

			#endregion

			#region constructor
			internal TableAdapter(DataTable dataTable, System.Collections.ICollection dataRows,
				BaseEntityManager bem, IEntityMetadata metadata, EntityBase parent)
			{
				_parent = parent;
				SetDataTable(dataTable);
				_entityManager = bem;
				_metadata = (IContainedEntityMetadata)metadata;
				// Rows are loaded with isNew false, so InternalOnNew is not run for existing data.
				foreach (object row in dataRows)
				{
					AddNewRow(row as DataRow, false);
				}
			}

			// a veces tenemos que actualizar el datatable, como cuando se hace destroy, 
			// tenemos que volver a llamar a esta funcion cuando hacemos EnsureChildsAreFine()
			internal void SetDataTable(DataTable dt)
			{
				_dataTable = dt;
				_dataSet = _dataTable.DataSet;
			}
			#endregion

			#region functions
			internal void InternalDelete()
			{
				foreach (EntityBase eb in _list)
				{
					eb.InternalDelete();
				}
			}

			// here we don't want to call the EnsureChilds, as the entities contained here have their childs
			internal virtual void InternalDestroy()
			{
				// After this the adapter holds no list, table or parent, so any later call that
				// walks _list fails.
				foreach (EntityBase eb in _list)
				{
					eb.InternalDestroy();
				}
				_dataTable = null;
				_dataSet = null;
				_list.Clear();
				_list = null;
				_metadata = null;
				_entityManager = null;
				changedList.Clear();
				changedList = null;
				_parent = null;
			}

			// Child changed event - we just relay the event upwards
			internal virtual void entityChanged<T>(IEntityBase ieb, EntityChangedEventArgs<T> ecea)
			{
				// IndexOf gives -1 when the entity is not in the list.
				RaiseCollectionChanged(ieb, CollectionChangeType.EntityChanged, this._list.IndexOf(ieb), ecea);
			}

			// Child changed event - we just relay the event upwards
			internal virtual void entityChanging<T>(IEntityBase ieb, EntityChangingEventArgs<T> ecea)
			{
				RaiseCollectionChanging(ieb, CollectionChangeType.EntityChanged, this._list.IndexOf(ieb), ecea);
			}

			/// <summary>
			/// Marks the collection dirty and forwards the change under this collection's metadata
			/// name; for the wrapper's own adapter that sets the wrapper's _changed.
			/// </summary>
			void setChanged<T>(CollectionChangedEventArgs<ID, IEntityBase, EntityChangedEventArgs<T>> cargs)
			{
				_changed = true;

				if (_parent != null)
				{
					_parent.relationChanged(_metadata.Name, cargs);
				}
			}

			void setChanging<T>(CollectionChangingEventArgs<ID, IEntityBase, EntityChangingEventArgs<T>> cargs)
			{
				if (_parent != null)
				{
					_parent.relationChanging(_metadata.Name, cargs);
				}
			}

			/// <summary>
			/// Clears this flag and each child's flag; deletedList is left as it is.
			/// </summary>
			internal void resetChanged()
			{
				_changed = false;
				foreach (IEntityBase ieb in _list)
				{
					(ieb as EntityBase).resetChanged();
				}
			}


			private void RemoveInternal(EntityBase eb)
			{
				_list.Remove(eb);
				// Only rows with an Original version are queued for a delete save; a row added
				// since the last accept has none and is just dropped from the list.
				if (eb._dataRow.HasVersion(DataRowVersion.Original))
				{
					// si hay original eso es que hay que guardar la info
					eb.SetByValAdapter();
					deletedList.Add(eb);
				}
			}

			/// called from the parent end of the relation. To avoid endless loop on sync,
			/// we don't update entity parents
			internal virtual void OnGet()
			{
				foreach (IEntityBase ieb in _list)
				{
					(ieb as EntityBase)._sessionID = this._parent._sessionID;
					(ieb as EntityBase).InternalOnGet();
				}
			}

			/// <summary>
			/// The first cancel stops the walk and leaves changedList partly filled; deleted
			/// entities are appended without being validated.
			/// </summary>
			internal virtual void OnValidating(CancelMessageEventArgs cea)
			{
				changedList.Clear();
				EntityBase eb;
				foreach (IEntityBase ieb in _list)
				{
					eb = ieb as EntityBase;
					eb.InternalOnValidating(cea);
					if (cea.Cancel)
						return;
					if (eb.IsChanged)
					{
						changedList.Add(eb);
					}
				}
				
				foreach (EntityBase eb_d in deletedList)
				{
					this.changedList.Add(eb_d);
				}
			}

			internal virtual void OnSaved()
			{
				EntityBase eb;
				foreach (IEntityBase ieb in changedList)
				{
					eb = ieb as EntityBase;
					eb.InternalOnSaved();
					// After a save a child whose row ended Deleted or Detached is taken out of the
					// list; RemoveInternal may queue it again, which the Clear below undoes.
					if (eb._dataRow.RowState == DataRowState.Deleted ||
						eb._dataRow.RowState == DataRowState.Detached)
					{
						RemoveInternal(eb);
						eb.InternalDelete();
					}

				}
				// The deletes are saved, so later saves no longer visit these children.
				deletedList.Clear();
			}

			internal virtual void OnSaving()
			{
				EntityBase eb;
				foreach (IEntityBase ieb in changedList)
				{
					eb = ieb as EntityBase;
					eb.InternalOnSaving();
				}
			}

			/// <summary>
			/// Every entity is registered as a child of this adapter, takes the parent's session id
			/// and is keyed by its ID; only entities made by AddNew get InternalOnNew.
			/// </summary>
			EntityBase AddNewRow(DataRow dr, bool isNew)
			{
				// Create a new entity object
				EntityBase eb = _entityManager.CreateEntity(dr, _metadata, false);
				eb.SetAsChild(true, this);

				eb._sessionID = _parent._sessionID;
				if (isNew) eb.InternalOnNew();
				_list.Add(eb.ID, eb);
				return eb;
			}

			/// <summary>
			/// Returns null when a changing handler is running or a handler vetoes. Example: with 3
			/// entities the changing event gets index 3 and, after the add, the changed event gets
			/// Count - 1 = 3.
			/// </summary>
			public virtual IEntityBase AddNew()
			{
				if (_eventBlocked)
					return null;

				// Validate that we can create a new entity
				if (RaiseCollectionChanging<object>(null, CollectionChangeType.Add, this.Count, null))
				{
					return null;
				}


				// add row to datatable
				DataRow dr = this._dataTable.NewRow();
				// The row goes into the DataTable before the entity is created, so the entity is
				// bound to a row already in the table.
				this._dataTable.Rows.Add(dr);

				// create an entity object from row
				IEntityBase ieb = AddNewRow(dr, true);

				RaiseCollectionChanged<object>(ieb, CollectionChangeType.Add, this.Count - 1, null);
				return ieb;
			}

			public void Remove(IEntityBase ieb)
			{
				if (_eventBlocked)
					return;

				// The index is read before removal so that both events report the old position; it
				// is -1 if the entity is absent.
				int index = this._list.IndexOf(ieb);
				// Make sure can remove entity
				if (RaiseCollectionChanging<object>(ieb, CollectionChangeType.Remove, index, null))
				{
					return;
				}

				// Then call IEntity.InternalDelete
				((EntityBase)ieb).InternalDelete();

				// Runs after InternalDelete, so RemoveInternal sees the row state left by the
				// delete.
				RemoveInternal((EntityBase)ieb);

				RaiseCollectionChanged<object>(ieb, CollectionChangeType.Remove, index, null);
			}



			/// <summary>
			/// Iterates over a copy, because Remove changes _list during the loop.
			/// </summary>
			public void Clear()
			{
				// call our internal-remove function for all entities; one that a handler keeps
				// stays in the list
				foreach (IEntityBase ieb in new List<IEntityBase>(this))
				{
					this.Remove(ieb);
				}
			}

			/// <summary>
			/// state is tested as a bit mask: an entity is selected when any of its State bits is
			/// set in state.
			/// </summary>
			public IReadOnlyListDictionary<ID, IEntityBase> Select(EntityState state)
			{
				IListDictionary<ID, IEntityBase> selected = new ListDictionary<ID, IEntityBase>();
				foreach (IEntityBase ieb in _list)
					if ((ieb.State & state) != 0)
						selected.Add(ieb.ID, ieb);
				return new ReadOnlyListDictionary<ID, IEntityBase>(selected);
			}
			#endregion
			#region events

			public event BCollectionChangedEventHandler<ID, IEntityBase, object> CollectionChanged;
			
			public event BCollectionChangingEventHandler<ID, IEntityBase, object> CollectionChanging;
			

			/// <summary>
			/// Returns true when the change is vetoed. Handlers whose type does not match T are
			/// skipped and exceptions from handlers are swallowed. A veto from a handler returns at
			/// once, so the parent chain is not asked; otherwise setChanging lets the parents vote
			/// through cargs.
			/// </summary>
			protected bool RaiseCollectionChanging<T>(IEntityBase proposedValue, 
				CollectionChangeType changeType,
				int listIndex,
				EntityChangingEventArgs<T> ecea)
			{
				CollectionChangingEventArgs<ID, IEntityBase, EntityChangingEventArgs<T>> cargs;
				cargs = new CollectionChangingEventArgs<ID, IEntityBase, EntityChangingEventArgs<T>>
					(this, ecea, proposedValue, changeType, listIndex);

				if (CollectionChanging != null)
				{
					// While handlers run, AddNew and Remove return without acting, so a handler
					// cannot change the collection it is voting on; the flag is cleared once the
					// handlers have voted.
					_eventBlocked = true;
					Delegate[] caller = CollectionChanging.GetInvocationList();
					foreach (Delegate d in caller)
					{
						try
						{
							if (d is BCollectionChangingEventHandler<ID, IEntityBase, T>)
								((BCollectionChangingEventHandler<ID, IEntityBase, T>)d)(this, cargs);
							
							if (cargs.Cancel)
							{
								if (ecea != null)
									ecea.Cancel = true;
								_eventBlocked = false;
								return true;
							}
						}
						catch
						{
							// catched, swallowed
						}
					}
					_eventBlocked = false;
				}

				setChanging(cargs);

				if (ecea != null)
					ecea.Cancel = cargs.Cancel;

				return cargs.Cancel;
			}

			/// <summary>
			/// Calls only handlers whose type matches T, ignores their exceptions, then always
			/// marks the collection changed and notifies the parent.
			/// </summary>
			protected void RaiseCollectionChanged<T>(IEntityBase currentValue, 
				CollectionChangeType changeType, 
				int listIndex,
				EntityChangedEventArgs<T> ecea)
			{
				CollectionChangedEventArgs<ID, IEntityBase, EntityChangedEventArgs<T>> cargs;
				cargs = new CollectionChangedEventArgs<ID, IEntityBase, EntityChangedEventArgs<T>>
					(this, ecea, currentValue,
					changeType, listIndex);

				// Raise the event if there are any delegates bound
				if (CollectionChanged != null)
				{
					Delegate[] caller = CollectionChanged.GetInvocationList();
					foreach (Delegate d in caller)
					{
						try
						{
							if (d is BCollectionChangedEventHandler<ID, IEntityBase, T>)
								((BCollectionChangedEventHandler<ID, IEntityBase, T>)d)(this, cargs);
						}
						catch (Exception)
						{
							// swallow any exceptions thrown by client code
						}

					}
				}
				setChanged(cargs);
			}
			#endregion

			public override string ToString()
			{
				return _metadata.Name;
			}
		}

		#endregion

		#region IEntityBase Members

		/// <summary>
		/// The wrapper has no identity of its own, so its ID is null.
		/// </summary>
		internal override ID OnGetID()
		{
			return null;
		}

		/// <summary>
		/// Created on first use and kept, so later calls return the same adapter.
		/// </summary>
		internal override IFieldCollection GetFields()
		{
			if (_fieldCollAdapter == null)
			{
				_fieldCollAdapter = new EntityBaseParam.FieldCollectionAdapter();
			}
			return _fieldCollAdapter;
		}

		/// <summary>
		/// Only Modified or Unchanged can be reported, based on IsChanged.
		/// </summary>
		internal override EntityState OnGetState()
		{
			if (IsChanged) return EntityState.Modified;
			return EntityState.Unchanged;
		}

		/// <summary>
		/// Each child is removed one by one, so a handler can keep a child; removed children with
		/// stored rows are queued and written by the following save.
		/// </summary>
		internal override void DoDelete()
		{
			// para borrar a los childs, eliminamos de la coleccion
			ChildList.Clear();
			DoSave();
		}

		// same
		internal override void BeforeSaveMe()
		{
			// Deleted children are no longer in the adapter's list, so deletedList is walked as
			// well to include them in the save.
			foreach (IEntityBase ieb in _tableAdapter)
			{
				((EntityBase)ieb).BeforeSaveMe();
			}
			foreach (IEntityBase ieb in _tableAdapter.deletedList)
			{
				((EntityBase)ieb).BeforeSaveMe();
			}
		}

		// same as above
		internal override void AfterSaveMe()
		{
			foreach (IEntityBase ieb in _tableAdapter)
			{
				((EntityBase)ieb).AfterSaveMe();
			}
			foreach (IEntityBase ieb in _tableAdapter.deletedList)
			{
				((EntityBase)ieb).AfterSaveMe();
			}
		}

		// same as above
		internal override void ValidateMe(CancelMessageEventArgs cea)
		{

		}

		/// <summary>
		/// Set by relationChanged when a child collection reports a change.
		/// </summary>
		public override bool IsChanged
		{
			get
			{
				return _changed;
			}
		}

		#endregion

		/// <summary>
		/// Raises the wrapper's own change event before passing it up, so the wrapper's listeners
		/// hear it before the parent's.
		/// </summary>
		internal override void relationChanged<T>(string relationName, CollectionChangedEventArgs<ID, IEntityBase, EntityChangedEventArgs<T>> cargs)
		{
			RaiseEntityChanged<object>(cargs, ChangeReason.RelationChanged);
			this._changed = true;
			if (_parent != null)
				_parent.relationChanged(relationName, cargs);
		}
		/// <summary>
		/// A cancel from the wrapper's own handlers stops the event from reaching the parent.
		/// </summary>
		internal override void relationChanging<T>(string relationName, CollectionChangingEventArgs<ID, IEntityBase, EntityChangingEventArgs<T>> cargs)
		{
			RaiseEntityChanging<object>(cargs, ChangeReason.RelationChanged);
			if (cargs.Cancel)
				return;
			if (_parent != null)
				_parent.relationChanging(relationName, cargs);
		}
		/// <summary>
		/// Built from the root metadata on first access and cached in _wrapperMd.
		/// </summary>
		public override IEntityMetadata Metadata
		{
			get
			{
				if (_wrapperMd == null)
				{
					_wrapperMd = new EntityWrapperMetadata((IRootEntityMetadata)this.metadata);
				}
				return _wrapperMd;
			}
		}


		/// <summary>
		/// The children are the entities of the first relation.
		/// </summary>
		public IEntityCollection ChildList
		{
			get
			{
				return Relations[0].Entities;
			}
		}
	}
	#endregion
}
