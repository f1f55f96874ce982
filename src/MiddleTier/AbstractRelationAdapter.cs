/*
 * Adapts one named relation of a parent entity to the relation contract, keeping the child rows in
 * a table adapter that a subclass constructor supplies. Each call forwards to that adapter: Save
 * walks its changed entities before or after the parent is stored, and the lifecycle hooks do
 * nothing while the adapter is null.
 */
using System.Collections.Generic;
using cyteTra.Common;

namespace cyteTra.MiddleTier {
   #region class AbstractRelationAdapter
   internal abstract class AbstractRelationAdapter : IRelationInternal {
      #region Fields
      /// <summary>
      /// Not assigned here; a subclass constructor fills it, and Destroy sets it back to null.
      /// </summary>
      internal EntityBaseWrapper.TableAdapter _ta;
      internal IEntityCollection _view;
      internal BaseEntityManager _bem;
      internal IEntityBase _parent;
      internal string _relationName;
      #endregion Fields

      #region Constructor
      internal AbstractRelationAdapter(BaseEntityManager bem, IEntityBase parent, string relationName) {
         _bem = bem;
         _parent = parent;
         _relationName = relationName;
      }
      #endregion Constructor

      #region AbstractRelationAdapter Members
      /// <summary>
      /// Wraps the table adapter in a BindingDecorator on first read and returns that same wrapper
      /// afterwards, so callers share one view.
      /// </summary>
      public IEntityCollection Entities {
         get {
            if (_view == null) {
               _view = new BindingDecorator(_ta);
            }
            return _view;
         }
      }

      public void Delete() {
         _ta.InternalDelete();
      }

      /// <summary>
      /// Destroys the child entities first, then drops the adapter, view and manager references.
      /// </summary>
      public virtual void Destroy() {
         _ta.InternalDestroy();
         _ta = null;
         _view = null;
         _bem = null;
      }

      EntityBaseWrapper.TableAdapter EntityCollection {
         get {
            return _ta;
         }
      }

      /// <summary>
      /// Looks the relation up by name in the parent entity's relation metadata on every read
      /// rather than caching it.
      /// </summary>
      public IRelationMetadata Metadata {
         get {
            return ((cyteTra.Common.IReadOnlyDictionary<string, IRelationMetadata>)_parent.Metadata.Relations)[_relationName];
         }
      }

      /// <summary>
      /// Called with true before the parent row is stored and false after; each changed child runs
      /// BeforeSaveMe or AfterSaveMe, which calls Save on that child's own references and
      /// relations, so the pass recurses down the graph.
      /// </summary>
      public void Save(bool beforeParent) {
         if (beforeParent) {
            foreach (IEntityBase et in _ta.changedList) {
               (et as EntityBase).BeforeSaveMe();
            }
         } else {
            foreach (IEntityBase et in _ta.changedList) {
               (et as EntityBase).AfterSaveMe();
            }
         }
      }

      public override string ToString() {
         return _ta.ToString();
      }
      #endregion AbstractRelationAdapter Members


      private bool IsCollectionLoaded {
         get {
            return _ta != null;
         }
      }

      /// <summary>
      /// The hooks below forward to the table adapter and are no-ops while it is null, such as
      /// after Destroy.
      /// </summary>
      public void OnGet() {
         if (!IsCollectionLoaded) return;
         if (_ta != null) _ta.OnGet();
      }

      public void OnValidating(CancelMessageEventArgs cea) {
         if (!IsCollectionLoaded) return;
         if (_ta != null) {
            _ta.OnValidating(cea);
         }
      }

      public void OnSaving() {
         if (!IsCollectionLoaded) return;
         if (_ta != null) _ta.OnSaving();
      }

      public void OnSaved() {
         if (!IsCollectionLoaded) return;
         if (_ta != null) _ta.OnSaved();
      }

      public void ResetChanged() {
         if (!IsCollectionLoaded) return;
         if (_ta != null) _ta.resetChanged();
      }
   }

   #endregion class AbstractRelationAdapter
}
