/*
 * Wraps an IEntityCollection, hands it to the BindingImplementator base and forwards every
 * IEntityCollection member to the wrapped collection. Members marked new hide the base's versions,
 * so a call through a BindingDecorator reference reaches the wrapped collection, while a call
 * through a base-typed reference reaches the base implementation. The two events are not stored
 * here: subscribing attaches the handler directly to the wrapped collection, so handlers receive
 * whatever that collection raises.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using cyteTra.Common;

namespace cyteTra.MiddleTier
{
   public class BindingDecorator : BindingImplementator, IEntityCollection
   {
      IEntityCollection _entityList;

      public BindingDecorator(IEntityCollection entityList)
         : base(entityList)
      {
         _entityList = entityList;
      }

#region IEntityCollection Members

      public IReadOnlyListDictionary<ID, IEntityBase> Select(EntityState state)
      {
         return _entityList.Select(state);
      }
      /// <summary>
      /// The new entity is created by the wrapped collection; this class adds no state of its own.
      /// </summary>
      public new IEntityBase AddNew()
      {
         return _entityList.AddNew();
      }

      public new event BCollectionChangedEventHandler<ID, IEntityBase, object> CollectionChanged
      {
         // The handler is registered on the wrapped collection, so removing it must also go
         // through this accessor or the wrapped collection itself.
         add 
         {
            _entityList.CollectionChanged += value;
         }
         remove
         {
            _entityList.CollectionChanged -= value;
         }
      }

      public new event BCollectionChangingEventHandler<ID, IEntityBase, object> CollectionChanging
      {
         add
         {
            _entityList.CollectionChanging += value;
         }
         remove
         {
            _entityList.CollectionChanging -= value;
         }
      }

      public new void Remove(IEntityBase val)
      {
         _entityList.Remove(val);
      }

      #endregion

      #region IReadOnlyListDictionary<ID,IEntityBase> Members

      public new void Clear()
      {
         _entityList.Clear();
      }

      public new bool ContainsValue(IEntityBase val)
      {
         return _entityList.ContainsValue(val);
      }

      #endregion

      #region IReadOnlyDictionary<ID,IEntityBase> Members


      public int Count
      {
         get { return _entityList.Count; }
      }
      #endregion

      #region IReadOnlyList<IEntityBase> Members

      public new int IndexOf(IEntityBase val)
      {
         return _entityList.IndexOf(val);
      }

      public new IEntityBase this[int index]
      {
         get { return _entityList[index]; }
      }

      #endregion

      #region IReadOnlyDictionary<ID,IEntityBase> Members


      public new bool ContainsKey(ID key)
      {
         return _entityList.ContainsKey(key);
      }

      public new IEntityBase this[ID key]
      {
         get { return _entityList[key]; }
      }

      #endregion

      #region IEnumerable<IEntityBase> Members

      public new IEnumerator<IEntityBase> GetEnumerator()
      {
         return _entityList.GetEnumerator();
      }

      #endregion

      public IRelation Relation
      {
         get { return _entityList.Relation; }
      }

      /// <summary>
      /// Returns the wrapped collection's text, so a decorator prints the same as what it wraps.
      /// </summary>
      public override string ToString()
      {
         return _entityList.ToString();
      }

      #region IReadOnlyDictionary<ID,IEntityBase> Members

      public new IEnumerable<ID> Keys
      {
         get { return _entityList.Keys; }
      }

      #endregion
   }
}
