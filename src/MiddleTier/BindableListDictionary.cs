using System;

using cyteTra.Common;

namespace cyteTra.MiddleTier
{
    /// <summary>
    /// This represents the concept of a collection of entities that may have a many to one mapping to a particular foreign key
    /// over a unique index of the primary key of a foreign table (Any column in the foreign table set that is constrained unique)
    /// For example, a CUSTOMER to ADDRESS relationship- an address is instantiated for every unique customer
    /// A customer may have 2 addresses, and 2 more references to that key can be added.
    /// </summary>    
    public interface IBindableListDictionary<TKey, TValue> : IReadOnlyListDictionary<TKey, TValue>        
    {
        /// <summary>
        /// The collection creates the new value itself and returns it, instead of taking one from
        /// the caller.
        /// </summary>
        TValue AddNew();
        void Remove(TValue val); 
        void Clear();          

        /// <summary>
        /// Both events pass the collection itself as source. They carry per-entity change arguments
        /// typed by Object, wrapped in collection event arguments.
        /// </summary>
        event BCollectionChangingEventHandler<TKey, TValue, Object> CollectionChanging;
        event BCollectionChangedEventHandler<TKey, TValue, Object> CollectionChanged;
    }
        
    /// <summary>
    /// A colleciton changed event
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public delegate void BCollectionChangedEventHandler<TKey, TValue, T>(
        IBindableListDictionary<TKey, TValue> source,
        CollectionChangedEventArgs<TKey, TValue, EntityChangedEventArgs<T>> e);

    /// <summary>
    /// A collection changed event
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public delegate void BCollectionChangingEventHandler<TKey, TValue, T>(
        IBindableListDictionary<TKey, TValue> source,
        CollectionChangingEventArgs<TKey, TValue, EntityChangingEventArgs<T>> e);

}
