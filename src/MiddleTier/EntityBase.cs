/*
 * Adds change tracking, nested save and delete, and lifecycle hooks to an entity backed by a
 * DataRow. Each hook (get, validating, saving, saved, reset, delete, destroy) runs on the entity
 * and fans out to its references and relations, whose adapters pass it on to child entities. A
 * public Save or Delete on a root opens a transaction scope and runs DoSave, which, when something
 * changed, validates, raises saving, hands the row set to the entity manager, merges back the
 * returned data, raises saved and accepts changes. Child edits flow upward through setChanged and
 * setChanging to the owning table adapter, where a cancelled changing event vetoes the edit.
 */
using System;
using System.Data;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Transactions;

using cyteTra.Common;

using cyteTra;

namespace cyteTra.MiddleTier {
   [Serializable]
   public class EntityBase : EntityBaseParam
   {
      #region Internal members
      internal DataSet dsParams;

      /// <summary>
      /// Set for a child entity to the table adapter holding it; setChanged and setChanging report
      /// edits there and skip reporting while it is null.
      /// </summary>
      internal EntityBaseWrapper.TableAdapter _tableAdapter=null;
      /// <summary>
      /// Set by every setChanged call, including relation and reference edits, and cleared by
      /// resetChanged.
      /// </summary>
      internal bool _changed = false;
      internal bool _isRoot = false;
      internal EntityBase _parent;
      internal Guid _sessionID;

      protected internal virtual void OnNew() { }

      protected internal virtual void OnSaving() { }
      protected internal virtual void OnSaved() { }
      /// <summary>
      /// Base hook first, then every reference, then every relation.
      /// </summary>
      internal override void InternalOnGet() {
         base.InternalOnGet();
         foreach (IReference r in myReferences) {
            (r as IReferenceInternal).OnGet();
         }

         foreach (IRelation rltn in myRelations) {
            (rltn as IRelationInternal).OnGet();
         }
      }

      internal virtual void InternalOnNew() {
         OnNew();
      }

      /// <summary>
      /// Runs the base check, then references, then relations, stopping at the first one that sets
      /// Cancel so later validators never see a cancelled args object.
      /// </summary>
      internal override void InternalOnValidating(CancelMessageEventArgs cea) {
         base.InternalOnValidating(cea);
         if (cea.Cancel) return;

         foreach (IReference r in myReferences) {
            (r as IReferenceInternal).OnValidating(cea);
            if (cea.Cancel) return;
         }

         foreach (IRelation rltn in myRelations) {
            (rltn as IRelationInternal).OnValidating(cea);
            if (cea.Cancel) return;
         }
      }

      /// <summary>
      /// References and relations finish their saved step before this entity's own OnSaved override
      /// runs.
      /// </summary>
      internal virtual void InternalOnSaved() {
         foreach (IReference r in myReferences) {
            (r as IReferenceInternal).OnSaved();
         }

         foreach (IRelation rltn in myRelations) {
            (rltn as IRelationInternal).OnSaved();
         }
         OnSaved();
      }

      /// <summary>
      /// Children's saving hooks run before this entity's own OnSaving, in the same order as
      /// InternalOnSaved.
      /// </summary>
      internal virtual void InternalOnSaving() {
         foreach (IReference r in myReferences) {
            (r as IReferenceInternal).OnSaving();
         }

         foreach (IRelation rltn in myRelations) {
            (rltn as IRelationInternal).OnSaving();
         }

         OnSaving();
      }

      /// <summary>
      /// For a child, takes the parent from the given table adapter; for a root, both the adapter
      /// and parent are cleared, so setChanged stops reporting upward.
      /// </summary>
      internal void SetAsChild(bool child, EntityBaseWrapper.TableAdapter TableAdapter) {
         _isRoot = !child;
         _tableAdapter = child ? TableAdapter : null;
         _parent = child ? _tableAdapter._parent : null;
      }

      /// <summary>
      /// Joins or leaves a parent by wiring the handlers: passing child false with the same
      /// delegates removes the subscriptions added earlier.
      /// </summary>
      internal void SetAsChild(bool child, EntityBase parent, 
         EntityChangedEventHandler<object> after, EntityChangingEventHandler<object> before) 
      {
         _isRoot = !child;
         _parent = child ? parent : null;
         if (child) {
            Changed += after;
            Changing += before;
         } else {
            Changed -= after;
            Changing -= before;
         }
      }

      internal override IEntityBase GetParent() {
         return _parent;
      }
      /// <summary>
      /// Asks each reference then each relation to run its before-parent save step; relation
      /// adapters pass this on to their changed children.
      /// </summary>
      internal virtual void BeforeSaveMe() {
         foreach (IReference r in myReferences) {
            ((IReferenceInternal)r).Save(true);
         }

         foreach (IRelation rltn in myRelations)
            (rltn as IRelationInternal).Save(true);
      }

      internal virtual void AfterSaveMe() {
         foreach (IReference r in myReferences)
            (r as IReferenceInternal).Save(false);

         foreach (IRelation rltn in myRelations)
            (rltn as IRelationInternal).Save(false);
      }

      /// <summary>
      /// Stores this entity and its graph through the entity manager, which hands back its own
      /// DataSet. When its hash code differs from dsData it is merged in, with true on the failure
      /// path before the error is rethrown and false on success, after which the after-save pass
      /// runs.
      /// </summary>
      private void RootSave() {
         BeforeSaveMe();

         DataSet  localDsData;
         
         Exception ex = entityManager.SaveEntity(this, out localDsData, this is IEntityListWrapper);
            
         if (ex != null) {
            if (dsData.GetHashCode() != localDsData.GetHashCode()) {
               Util.MergeDatasets(dsData, localDsData, true);
            }
            throw ex;
         }

         if (dsData.GetHashCode() != localDsData.GetHashCode()) {
            Util.MergeDatasets(dsData, localDsData, false);
         }

         AfterSaveMe();
      }
      
      /// <summary>
      /// Deletes references and relations before marking this row deleted, so the row set saved
      /// next carries the children's deletions too.
      /// </summary>
      internal virtual void InternalDelete() {
         foreach (IReference r in myReferences)
            (r as IReferenceInternal).Delete();

         foreach (IRelation rltn in myRelations)
            (rltn as IRelationInternal).Delete();

         _dataRow.Delete();
      }

      /// <summary>
      /// Tears down the graph after a delete: children are destroyed first, then the field adapter
      /// and the cached data, row, metadata and manager references are dropped.
      /// </summary>
      internal virtual void InternalDestroy() {
         foreach (IReference r in myReferences)
            (r as IReferenceInternal).Destroy();

         foreach (IRelation rltn in myRelations)
            (rltn as IRelationInternal).Destroy();

         if (_fieldCollAdapter != null)
            _fieldCollAdapter.Delete();
         _fieldCollAdapter = null;

         dsData = null;
         _dataRow = null;
         _relationCollAdapter = null;

         metadata = null;
         entityManager = null;

         _id = null;
      }
      #endregion Internal members

      #region Proteceted members
      public override bool IsChanged {
         get {
            return base.IsChanged || _changed;
         }
      }

      /// <summary>
      /// A base state other than Unchanged wins; otherwise _changed decides, e.g. base Unchanged
      /// with _changed true yields Modified.
      /// </summary>
      internal override EntityState OnGetState() {
         if(base.OnGetState() != EntityState.Unchanged) {
            return base.OnGetState();
         }
         return _changed ? EntityState.Modified : EntityState.Unchanged;

      }

      /// <summary>
      /// Records the change and, for a child, forwards it to the owning table adapter wrapped with
      /// this entity and the reason.
      /// </summary>
      protected void setChanged<T>(IBaseChangedEventArgs<T> args, ChangeReason reason) {
         _changed = true;

         if (_tableAdapter != null) {
            EntityChangedEventArgs<T> e = new EntityChangedEventArgs<T>(this, args, reason);
            _tableAdapter.entityChanged<T>(this, e);
         }
      }

      /// <summary>
      /// If a table adapter listener cancels, the cancel is copied back into the caller's args so
      /// the caller sees the veto.
      /// </summary>
      protected void setChanging<T>(IBaseChangingEventArgs<T> args, ChangeReason reason) {
         if (_tableAdapter != null) {
            EntityChangingEventArgs<T> e = new EntityChangingEventArgs<T>(this, args, reason);
            _tableAdapter.entityChanging<T>(this, e);
            if (e.Cancel) {
               args.Cancel = true;
            }
         }
      }

      internal override void fieldChanged(string fieldName, FieldChangedEventArgs<object> fargs) {
         base.fieldChanged(fieldName, fargs);

         setChanged<object>(fargs, ChangeReason.FieldChanged);
      }

      /// <summary>
      /// Only asks the table adapter when the base check did not already cancel.
      /// </summary>
      internal override void fieldChanging(string fieldName, FieldChangingEventArgs<object> fargs) {
         base.fieldChanging(fieldName, fargs);
         if (fargs.Cancel) return;
         setChanging<object>(fargs, ChangeReason.FieldChanged);
      }

      /// <summary>
      /// Raises this entity's own event first, then marks it changed and passes the change up.
      /// </summary>
      internal virtual void relationChanged<T>(string relationName, CollectionChangedEventArgs<ID, IEntityBase, EntityChangedEventArgs<T>> cargs) {
         RaiseEntityChanged<object>(cargs, ChangeReason.RelationChanged);
         setChanged<object>(cargs, ChangeReason.RelationChanged);
      }

      /// <summary>
      /// A cancel from this entity's own listeners stops the change from reaching the table
      /// adapter.
      /// </summary>
      internal virtual void relationChanging<T>(string relationName, CollectionChangingEventArgs<ID, IEntityBase, EntityChangingEventArgs<T>> cargs) {
         RaiseEntityChanging<object>(cargs, ChangeReason.RelationChanged);
         if (cargs.Cancel) return;
         setChanging<object>(cargs, ChangeReason.RelationChanged);
      }

      internal virtual void referenceChanged<T>(string referenceName, EntityChangedEventArgs<T> cargs) {
         RaiseEntityChanged<object>(cargs, ChangeReason.ReferenceChanged);
         setChanged<IEntityBase>(cargs, ChangeReason.ReferenceChanged);
      }

      internal virtual void referenceChanging<T>(string referenceName, EntityChangingEventArgs<T> cargs) {
         RaiseEntityChanging<object>(cargs, ChangeReason.ReferenceChanged);
         if (cargs.Cancel) return;
         setChanging<IEntityBase>(cargs, ChangeReason.ReferenceChanged);
      }

      /// <summary>
      /// Clears the flag here and recursively in references and relations, so IsChanged falls back
      /// to the base state after a save.
      /// </summary>
      internal void resetChanged() {
         _changed = false;

         foreach (IReference r in myReferences) {
            (r as IReferenceInternal).ResetChanged();
         }

         foreach (IRelation rltn in myRelations) {
            (rltn as IRelationInternal).ResetChanged();
         }
      }
      #endregion Proteceted members

      #region Properties
      internal EntityBaseWrapper.TableAdapter tableAdapter {
         set {
            _tableAdapter = value;
         }
      }

      internal bool IsRoot {
         set {
            _isRoot = value;
         }
      }
      #endregion Properties

      #region public members
      /// <summary>
      /// Sealed to false, so SetData calls LockDoc for this type and every subclass.
      /// </summary>
      public sealed override bool ReadOnly {
         get {
            return false;
         }
      }

      /// <summary>
      /// Skips everything when nothing changed. Validation must pass first, its message becoming
      /// the exception text; then come the saving hooks, the store, the saved hooks, AcceptChanges
      /// on the row set and finally the flag reset, so after success both row states and _changed
      /// read as unchanged.
      /// </summary>
      internal void DoSave() {
         if (!IsChanged) return;

         CancelMessageEventArgs cea = new CancelMessageEventArgs();
         InternalOnValidating(cea);
         if (cea.Cancel) {
            throw new Exception(cea.Message);
         }

         InternalOnSaving();
         RootSave();
         InternalOnSaved();
         dsData.AcceptChanges();

         resetChanged();
      }

      /// <summary>
      /// Allowed when the entity is marked root or its metadata is root metadata.
      /// </summary>
      public override void Save() {
         if (!_isRoot && !(this.Metadata is IRootEntityMetadata)) {
            throw new Exception("You can only save a root entity!");
         }
         
         TransactionOptions trnOptions = new TransactionOptions {
            Timeout = TransactionOptions.Timeout
         };

         // A Required scope joining an ambient transaction must use the same isolation level or
         // TransactionScope throws, so the ambient level is adopted when one exists; otherwise the
         // configured level is used.
         if (System.Transactions.Transaction.Current != null && System.Transactions.Transaction.Current.IsolationLevel != TransactionOptions.IsolationLevel) {
            trnOptions.IsolationLevel = System.Transactions.Transaction.Current.IsolationLevel;
         } else {
            trnOptions.IsolationLevel = TransactionOptions.IsolationLevel;
         }

         using (System.Transactions.TransactionScope transaction = new System.Transactions.TransactionScope(
                  System.Transactions.TransactionScopeOption.Required, trnOptions)) {

            DoSave();
            // Reached only when DoSave did not throw; otherwise disposing the scope without
            // Complete rolls the transaction back.
            transaction.Complete();
         }
      }

      /// <summary>
      /// Marks rows deleted, pushes the deletions through the normal save path, then releases the
      /// graph; the order matters because InternalDestroy nulls the DataSet and row that DoSave
      /// needs.
      /// </summary>
      internal virtual void DoDelete() {
         InternalDelete();
         DoSave();
         InternalDestroy();
      }

      public override void Delete() {
         // Unlike Save, only the _isRoot flag is checked here.
         if (!_isRoot) {
            throw new Exception("You can only delete a root entity!");
         }

         TransactionOptions trnOptions = new TransactionOptions {
            Timeout = TransactionOptions.Timeout
         };

         if (System.Transactions.Transaction.Current != null && System.Transactions.Transaction.Current.IsolationLevel != TransactionOptions.IsolationLevel) {
            trnOptions.IsolationLevel = System.Transactions.Transaction.Current.IsolationLevel;
         } else {
            trnOptions.IsolationLevel = TransactionOptions.IsolationLevel;
         }

         using (System.Transactions.TransactionScope transaction = new System.Transactions.TransactionScope(
            System.Transactions.TransactionScopeOption.Required, trnOptions)) {

               DoDelete();
               transaction.Complete();
         }
      }
      #endregion public members

      #region Lock members
      internal virtual void LockDoc() { }
      internal virtual void UnlockDoc() { }

      internal override void SetData(DataRow dataRow) {
         base.SetData(dataRow);
         if (!ReadOnly) LockDoc();
      }
      #endregion Lock members

      #region RowData and Relations

      /// <summary>
      /// Joins the metadata name and the ID with '#', e.g. name Order with an ID that prints as 7
      /// gives Order#7.
      /// </summary>
      internal override string OnGetKey() {
         return Metadata.Name + "#" + ID.ToString();
      }

      internal override IRelationCollection GetRelations() {
         return myRelations;
      }

      #region internal class RelationAdapter
      //
      // RelationAdapter
      //
      internal class RelationAdapter : AbstractRelationAdapter {

         #region Fields
         internal DataRelation _dataRelation;
         #endregion Fields

         #region Constructor
         /// <summary>
         /// Builds the child collection from the parent row's child rows for this DataRelation,
         /// using the child entity metadata of the named relation.
         /// </summary>
         internal RelationAdapter(DataRelation dataRelation, string relationName, 
            EntityBase parent, BaseEntityManager bem)
            : base(bem, parent, relationName) 
         {
            _dataRelation = dataRelation;
            _ta = new DataRowCollectionAdapter(
               parent._dataRow.GetChildRows(dataRelation),
               this, bem,
               ((cyteTra.Common.IReadOnlyDictionary<string, IRelationMetadata>)(parent.Metadata.Relations))[_relationName].Child, parent);
         }
         #endregion Constructor
      }
      #endregion internal class RelationAdapter

      /// <summary>
      /// Created lazily; with no DataRow an empty RelationCollection is used, and that choice is
      /// kept even if a row is set later.
      /// </summary>
      internal IRelationCollection myRelations {
         get {
            if (_relationCollAdapter == null) {
               if (_dataRow != null)
                  _relationCollAdapter = new RelationCollection(_dataRow.Table, this);
               else
                  _relationCollAdapter = new RelationCollection();
            }

            return _relationCollAdapter;
         }
      }

      internal override IReferenceCollection GetReferences() {
         return myReferences;
      }

      internal IReferenceCollection myReferences {
         get {
            if (_referenceCollAdapter == null) {
               _referenceCollAdapter = new ReferenceCollection(this);
            }

            return _referenceCollAdapter;
         }
      }
      #endregion RowData and Relations

      #region internal class DataRowCollectionAdapter

      //
      // DataRowCollectionAdapter
      //
      
      internal class DataRowCollectionAdapter : EntityBaseWrapper.TableAdapter {

         internal RelationAdapter _relAdapter;
         internal EntityBase _parent;

         #region Constructor
         internal DataRowCollectionAdapter(ICollection dataRows,
            RelationAdapter relAdapter, BaseEntityManager bem, IEntityMetadata iem, EntityBase parent)
            : base(relAdapter._dataRelation.ChildTable, dataRows, bem, iem, parent) {
            _relAdapter = relAdapter;
            _parent = parent;
         }
         #endregion Constructor

         #region Public/Protected Methods
         /// <summary>
         /// Links the new child's row to the parent row. IMultipleRelation entities use this
         /// adapter's DataRelation so the link goes through that specific relation; other entities
         /// use the overload without a relation.
         /// </summary>
         public override IEntityBase AddNew() {
            EntityBase entity = (EntityBase)base.AddNew();
            if (entity == null) return null;

            if (entity is IMultipleRelation && _relAdapter != null && _relAdapter._dataRelation != null)  // _relAdapter = null when parent cleared or deleted
               entity._dataRow.SetParentRow(_parent._dataRow, _relAdapter._dataRelation);
            else
               entity._dataRow.SetParentRow(_parent._dataRow);

            return entity;
         }

         /// <summary>
         /// Deletes the rows, then drops the relation adapter, so a later AddNew takes the overload
         /// without a relation.
         /// </summary>
         internal override void InternalDestroy() {
            InternalDelete();
            _relAdapter = null;
         }
         #endregion Public/Protected Methods
      }

      #endregion internal class DataRowCollectionAdapter
   }
}
