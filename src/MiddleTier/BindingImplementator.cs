/*
 * Adapts an entity collection to .NET data binding through IList, IBindingList and ITypedList, so
 * grids and other bound controls can list, edit, add and remove entities. Columns come from
 * explicitly set ColumnDescriptors or, by default, from one column per field of the relation's
 * child metadata. Nested descriptor classes read and write values through each entity's Fields by
 * column name. Add, remove and other change events from the collection become ListChanged
 * notifications. Searching and sorting are not supported. EntityCollectionDecorator wraps the same
 * collection and adds typed members, and re-raises its changing and changed events with entities
 * cast to T.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using cyteTra.Common;

namespace cyteTra.MiddleTier
{
    
    public class BindingImplementator : IBindable, ITypedList, IList, IBindingList
    {
        private ListChangedEventHandler onListChanged;

        /// <summary>
        /// View is set first, which subscribes to the collection and raises a Reset; no handler can
        /// be attached yet, so that Reset reaches nobody. collEnt must be non-null and have a
        /// relation, or reading Relation.Metadata throws NullReferenceException.
        /// </summary>
        public BindingImplementator(IEntityCollection collEnt)
        {
            View = collEnt;
            _relMetadata = collEnt.Relation.Metadata;
            _metadata = _relMetadata.Child;
        }

        private IEntityCollection view;
        private IEntityMetadata _metadata;
        private IRelationMetadata _relMetadata;
        private ColumnDescriptor[] _colDescArr;
        /// <summary>
        /// Takes effect on the next GetItemProperties call, and passing null restores the default
        /// columns from metadata. No ListChanged is raised, so controls already bound do not see
        /// the change until they ask for properties again.
        /// </summary>
        public virtual void SetColumnDescriptors( ColumnDescriptor[] colDescArr)
        {
            _colDescArr = colDescArr;
        }
        private PropertyDescriptorCollection GetPropertyDescriptors()
        {
            if (_colDescArr == null)
                return GetDefaultPropertyDescriptor();

            return GetPropertyDescriptors(_colDescArr);
        }
        /// <summary>
        /// Descriptor i keeps position i, but values are read and written by the ColumnDescriptor's
        /// Name, while the descriptor reports the column's Key as its own Name.
        /// </summary>
        private PropertyDescriptorCollection GetPropertyDescriptors(ColumnDescriptor[] colDescArr)
        {
            PropertyDescriptor[] arr = new PropertyDescriptor[colDescArr.Length];
            for (int i = 0; i < colDescArr.Length; i++)
            {
                arr[i] = CustomDescriptor.GetCustomDescriptor(this, i, colDescArr[i]);
            }
            return new PropertyDescriptorCollection(arr);
        }
        /// <summary>
        /// For example, child metadata with three fields yields three descriptors, built from
        /// ColumnDescriptor(_metadata, 0), (_metadata, 1) and (_metadata, 2).
        /// </summary>
        private PropertyDescriptorCollection GetDefaultPropertyDescriptor()
        {
            PropertyDescriptor[] arr = new PropertyDescriptor[_metadata.Fields.Count];
            for (int i = 0; i < _metadata.Fields.Count; i++)
            {
                arr[i] = CustomDescriptor.GetCustomDescriptor(this, i, new ColumnDescriptor(this._metadata, i));
            }
            return new PropertyDescriptorCollection(arr);
        }

        public IEntityCollection View
        {
            get
            { return view; }
            set
            {
                // Reassigning the same collection does nothing. Otherwise the handler moves from
                // the old collection to the new one, so only the current View drives
                // notifications, and a Reset tells bound controls to reload, including when View
                // becomes null.
                if (view == value)
                    return;

                if (view != null)
                    view.CollectionChanged -= new BCollectionChangedEventHandler<ID, IEntityBase, object>(view_CollectionChanged);
                view = value;
                if (view != null)
                    view.CollectionChanged += new BCollectionChangedEventHandler<ID, IEntityBase, object>(view_CollectionChanged);
                ListRefresh();
            }
        }

        /// <summary>
        /// Add maps to ItemAdded and Remove to ItemDeleted; every other change type becomes
        /// ItemChanged. The collection's list index is passed as both the new and the old index.
        /// </summary>
        private void view_CollectionChanged(IBindableListDictionary<ID, IEntityBase> source, CollectionChangedEventArgs<ID, IEntityBase, EntityChangedEventArgs<object>> e)
        {
            ListChangedType changedType;
            if (e.ChangeType == CollectionChangeType.Add)
                changedType = ListChangedType.ItemAdded;
            else if (e.ChangeType == CollectionChangeType.Remove)
                changedType = ListChangedType.ItemDeleted;
            else
                changedType = ListChangedType.ItemChanged;
            RaiseListChanged(this, new ListChangedEventArgs(changedType, e.ListIndex, e.ListIndex));
        }

        public void ListRefresh()
        {
            ListRefresh(ListChangedType.Reset, 0);
        }
        /// <summary>
        /// Raises a notification whose old index is 0; the public overload uses it for a Reset at
        /// index 0.
        /// </summary>
        internal void ListRefresh(ListChangedType changedType, int index)
        {
            RaiseListChanged(this,
                new ListChangedEventArgs(changedType, index, 0));
        }

        /// <summary>
        /// An exception from any ListChanged subscriber is swallowed, so the collection change that
        /// triggered it is not interrupted. Handlers after the failing one in the invocation list
        /// are not called.
        /// </summary>
        private void RaiseListChanged(object sender, ListChangedEventArgs args)
        {
            try
            {
                if (this.onListChanged != null)
                    onListChanged(sender,args);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// With no View, the adapter acts as an empty list: Count is 0, the indexer returns null
        /// and enumeration yields nothing.
        /// </summary>
        int ICollection.Count
        {
            get
            {
                if (view == null)
                    return 0;
                return view.Count;
            }
        }
        void ICollection.CopyTo(Array array, int index)
        {
            
        }
        bool ICollection.IsSynchronized
        {
            get { return false; }
        }

        object ICollection.SyncRoot
        {
            get { return this; }
        }

        object IList.this[int index]
        {
            get
            {
                if (view == null)
                    return null;
                // An out-of-range index is left to the collection's own indexer.
                return view[index];
            }
            set
            {

            }
        }

        bool IList.IsFixedSize
        {
            get { return false; }
        }

        bool IList.IsReadOnly
        {
            get { return false; }
        }
        
        int IList.Add(object value)
        {
            return 0;
        }

        void IList.Remove(object value)
        {
            if (view == null)
                return;
            // The value must be an IEntityBase, otherwise the cast throws InvalidCastException.
            view.Remove( (IEntityBase)value );
        }
        void IList.RemoveAt(int index)
        {
            if (view == null)
                return;
            // Looks up the entity at that position, then removes it by value.
            view.Remove( view[index] );
        }
        void IList.Clear()
        {

        }
        bool IList.Contains(object value)
        {
            // Requires a non-null View, and the value must cast to IEntityBase.
            return view.ContainsValue((IEntityBase)value);
        }
        int IList.IndexOf(object value)
        {
            return view.IndexOf((IEntityBase)value);
        }
        void IList.Insert(int index, object value)
        {

        }


        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            if (view == null)
                return new object[0].GetEnumerator();
            return view.GetEnumerator();
        }

        /// <summary>
        /// listAccessors is ignored, so every request, nested or not, gets the same columns.
        /// </summary>
        PropertyDescriptorCollection ITypedList.GetItemProperties(PropertyDescriptor[] listAccessors)
        {
            return GetPropertyDescriptors();
        }

        /// <summary>
        /// The same fixed name is returned for any accessors.
        /// </summary>
        string ITypedList.GetListName(PropertyDescriptor[] listAccessors)
        {
            return "binding";
        }

        bool IBindingList.AllowEdit
        {
            get { return true; }
        }

        bool IBindingList.AllowNew
        {
            get { return true; }
        }

        bool IBindingList.AllowRemove
        {
            get { return true; }
        }

        /// <summary>
        /// Backed by view_CollectionChanged and ListRefresh, which raise ListChanged.
        /// </summary>
        bool IBindingList.SupportsChangeNotification
        {
            get { return true; }
        }

        /// <summary>
        /// Searching and sorting both report false, and every sort and search member below throws
        /// NotSupportedException.
        /// </summary>
        bool IBindingList.SupportsSearching
        {
            get { return false; }
        }

        bool IBindingList.SupportsSorting
        {
            get { return false; }
        }

        public event ListChangedEventHandler ListChanged
        {
            add { onListChanged += value; }
            remove { onListChanged -= value; }
        }

        object IBindingList.AddNew()
        {
            // With no View there is nowhere to add, so null is returned; otherwise the collection
            // creates the new entity.
            if (view == null)
                return null;

            return view.AddNew();
        }

        bool IBindingList.IsSorted
        {
            get { throw new NotSupportedException(); }
        }

        ListSortDirection IBindingList.SortDirection
        {
            get { throw new NotSupportedException(); }
        }

        PropertyDescriptor IBindingList.SortProperty
        {
            get { throw new NotSupportedException(); }
        }
        void IBindingList.AddIndex(PropertyDescriptor property)
        {
            throw new NotSupportedException();
        }
        void IBindingList.ApplySort(PropertyDescriptor property, ListSortDirection direction)
        {
            throw new NotSupportedException();
        }
        int IBindingList.Find(PropertyDescriptor property, object key)
        {
            throw new NotSupportedException();
        }
        void IBindingList.RemoveIndex(PropertyDescriptor property)
        {
            throw new NotSupportedException();
        }
        void IBindingList.RemoveSort()
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Binds one column across all entities. base("null", null) gives PropertyDescriptor a
        /// fixed name, which matters little because Name is overridden to return the column's Key
        /// and DisplayName to return the column's Name.
        /// </summary>
        private abstract class CustomDescriptor : PropertyDescriptor
        {
            protected int index;
            protected ColumnDescriptor columnDescr;
            protected BindingImplementator adapter;
            /// <summary>
            /// Every descriptor this factory returns is a ReadWriteCustomDescriptor, so every bound
            /// column is editable.
            /// </summary>
            public static CustomDescriptor GetCustomDescriptor(
                BindingImplementator adapter,
                int index, ColumnDescriptor columnDescr)
            {
                return new ReadWriteCustomDescriptor(adapter, index, columnDescr);
            }

            protected CustomDescriptor(BindingImplementator adapter,
                int index, ColumnDescriptor columnDescr)
                : base("null", null)
            {
                this.adapter = adapter;
                this.index = index;
                this.columnDescr = columnDescr;
            }
            /// <summary>
            /// Any exception, such as an InvalidCastException for a component that is not an
            /// IEntityBase, yields null instead of reaching the control.
            /// </summary>
            public override object GetValue(object component)
            {
                try
                {
                    IEntityBase entity = (IEntityBase)component;
                    return entity.Fields[columnDescr.Name].Value;
                }
                catch (Exception)
                {
                    // Ignore null reference exception...
                    return null;
                }
            }
            /// <summary>
            /// This base version lets every exception propagate; ReadWriteCustomDescriptor
            /// overrides it to absorb NullReferenceException.
            /// </summary>
            public override void SetValue(object component, object value)
            {
                
                IEntityBase entity = (IEntityBase)component;
                entity.Fields[columnDescr.Name].Value = value;
            }
            public override Type PropertyType
            {
                get
                {
                    // The type is looked up by column Name in the child metadata, so each column
                    // must name a field of that metadata.
                    return adapter._metadata.Fields[columnDescr.Name].DataType;
                }
            }
            public override Type ComponentType
            {
                get
                {
                    return typeof(IEntityBase);
                }
            }

            public override string Name
            {
                get { return columnDescr.Key; }
            }

            public override string DisplayName
            {
                get { return columnDescr.Name; }
            }

            /// <summary>
            /// Returning false reports nothing to persist for any component.
            /// </summary>
            public override bool ShouldSerializeValue(object component)
            {
                return false;
            }
        }

        private class ReadOnlyCustomDescriptor : CustomDescriptor
        {
            public ReadOnlyCustomDescriptor(BindingImplementator adapter,
                int index, ColumnDescriptor columnDescr)
                : base(adapter, index, columnDescr)
            {
            }
            public override bool CanResetValue(object component)
            {
                return false;
            }
            public override bool IsReadOnly
            {
                get { return true; }
            }

            public override void ResetValue(object component)
            {
                
            }
        }

        private class ReadWriteCustomDescriptor : ReadOnlyCustomDescriptor
        {
            public ReadWriteCustomDescriptor(BindingImplementator adapter,
                int index, ColumnDescriptor columnDescr)
                : base(adapter, index, columnDescr)
            {
            }
            /// <summary>
            /// Only NullReferenceException is swallowed; an InvalidCastException for a component
            /// that is not an IEntityBase still propagates.
            /// </summary>
            public override void SetValue(object component, object value)
            {
                try
                {
                    IEntityBase entity = (IEntityBase)component;
                    // A value the field refuses reaches the binding as an error.
                    entity.Fields[columnDescr.Name].Value = value;
                }
                catch (NullReferenceException)
                {
                    // Ignore null reference exception...
                }
            }
            /// <summary>
            /// A reset is offered, but ResetValue leaves the value as it is.
            /// </summary>
            public override bool CanResetValue(object component)
            {
                return true;
            }
            public override bool IsReadOnly
            {
                get { return false; }
            }

            public override void ResetValue(object component)
            {
            }
        }
    }

    /// <summary>
    /// Provides a decorator for <see cref="IEntityCollection"/> to expose a typed member.
    /// </summary>
    /// <typeparam name="T">The entity type of the collection.</typeparam>
    public class EntityCollectionDecorator<T> : BindingImplementator, IEntityCollection<T>
        where T : class, IEntityBase
    {
        /// <summary>
        /// The same collection given to the base class, kept so the typed members can call it
        /// directly.
        /// </summary>
        protected IEntityCollection list;

        /// <summary>
        /// The cast throws InvalidCastException in the constructor if the collection's relation
        /// does not implement IRelationInternal.
        /// </summary>
        internal IRelationInternal rel;

        /// <summary>
        /// These subscriptions come on top of the one made by the base class, so a single change on
        /// the collection drives both ListChanged and the typed CollectionChanged.
        /// </summary>
        public EntityCollectionDecorator(IEntityCollection list)
            : base(list)
        {
            this.list = list;
            this.rel = (IRelationInternal)list.Relation;
            list.CollectionChanging += new BCollectionChangingEventHandler<ID, IEntityBase, object>(list_CollectionChanging);
            list.CollectionChanged += new BCollectionChangedEventHandler<ID, IEntityBase, object>(list_CollectionChanged);
        }

        private void list_CollectionChanged(IBindableListDictionary<ID, IEntityBase> source, CollectionChangedEventArgs<ID, IEntityBase, EntityChangedEventArgs<object>> e)
        {

            // Nothing is built when no one listens. Otherwise the event is re-raised with this
            // decorator as the source and the value cast to T, keeping the change type and list
            // index.
            if (CollectionChanged == null) return;
            CollectionChangedEventArgs<ID, T, EntityChangedEventArgs<object>> eventArgs =
                new CollectionChangedEventArgs<ID, T, EntityChangedEventArgs<object>>(this,
                    (T)e.Value,
                    e.ChangeType, e.ListIndex);
            CollectionChanged(this, eventArgs);
        }
        /// <summary>
        /// Forwards a changing event to typed listeners and copies their Cancel back, so a typed
        /// handler can veto the change on the wrapped collection. A Cancel already set on the inner
        /// event is never cleared here.
        /// </summary>
        private void list_CollectionChanging(IBindableListDictionary<ID, IEntityBase> source, CollectionChangingEventArgs<ID, IEntityBase, EntityChangingEventArgs<object>> e)
        {
            
            if (CollectionChanging == null) return;
            CollectionChangingEventArgs<ID, T, EntityChangingEventArgs<object>> eventArgs =
                new CollectionChangingEventArgs<ID, T, EntityChangingEventArgs<object>>(
                    this,
                    e.InnerEvent,
                    (T)e.Value,
                    e.ChangeType, e.ListIndex);
            CollectionChanging(this, eventArgs);
            if (eventArgs.Cancel)
                e.Cancel = true;
        }

        #region IEntityCollection<T> Members

        public T AddNew()
        {
            return (T)list.AddNew();
        }

        /// <summary>
        /// The typed members below hide the base class's explicit-interface versions and read the
        /// wrapped collection directly; each cast to T throws InvalidCastException if an entity is
        /// not a T.
        /// </summary>
        public new int Count
        {
            get { return list.Count; }
        }

        public new T this[ID Key]
        {
            get
            {
                return (T)list[Key];
            }
        }

        public new T this[int index]
        {
            get
            {
                return (T)list[index];
            }
        }

        /// <summary>
        /// Each element is cast lazily as enumeration proceeds, and the non-generic enumerator
        /// below routes here as well.
        /// </summary>
        public new IEnumerator<T> GetEnumerator()
        {
            foreach (IEntityBase val in list)
                yield return (T)val;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        public void Remove(T val)
        {
            list.Remove(val);
        }
        public new void Clear()
        {
            list.Clear();
        }

        public new bool ContainsKey(ID Key)
        {
            return list.ContainsKey(Key);
        }
        public new bool ContainsValue(T val)
        {
            return list.ContainsValue(val);
        }
        public int IndexOf(T val)
        {
            return list.IndexOf(val);
        }
        /// <summary>
        /// Copies the entities in the given state into a new list keyed by ID, cast to T, and
        /// returns a read-only wrapper. The local variable named list hides the field, which is
        /// reached as this.list.
        /// </summary>
        public IReadOnlyListDictionary<ID, T> Select(EntityState state)
        {
            IListDictionary<ID, T> list = new ListDictionary<ID, T>();
            foreach (IEntityBase entity in this.list.Select(state))
            {
                list.Add(entity.ID, (T)entity);
            }
            return new ReadOnlyListDictionary<ID, T>(list);
        }

        public event BCollectionChangedEventHandler<ID, T, object> CollectionChanged;

        public event BCollectionChangingEventHandler<ID, T, object> CollectionChanging;

        /// <summary>
        /// Returns the relation captured at construction.
        /// </summary>
        public IRelation Relation
        {
            get { return rel; }
        }

        #endregion

        /// <summary>
        /// Delegates to the wrapped collection, so the text matches what it prints.
        /// </summary>
        public override string ToString()
        {
            return list.ToString();
        }

        public IEnumerable<ID> Keys
        {
            get { return list.Keys; }
        }
    }
}
