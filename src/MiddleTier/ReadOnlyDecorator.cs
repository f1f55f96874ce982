/*
 * Exposes an IBindableListDictionary through the read-only interface by forwarding each member to
 * the wrapped list. Nothing is copied, so later changes to the wrapped list show through the
 * decorator. Callers get only the read members, because the decorator is a separate object and
 * does not expose the list it holds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using cyteTra.Common;


namespace cyteTra.MiddleTier
{
   public class ReadOnlyDecorator<TKey, TValue> : IReadOnlyListDictionary<TKey, TValue>
   {
      private IBindableListDictionary<TKey, TValue> _list;

      public ReadOnlyDecorator(IBindableListDictionary<TKey, TValue> list)
      {
         _list = list;
      }

      #region IReadOnlyList<TValue> Members

      /// <summary>
      /// Lookup by position, next to lookup by key below.
      /// </summary>
      public TValue this[int index]
      {
         get { return _list[index]; }
      }

      public int IndexOf(TValue val)
      {
         return _list.IndexOf(val);
      }

      #endregion

      #region IReadOnlyDictionary<TKey,TValue> Members

      public TValue this[TKey key]
      {
         get { return _list[key]; }
      }

      public int Count
      {
         get { return _list.Count; }
      }

      public bool ContainsKey(TKey Key)
      {
         return _list.ContainsKey(Key);
      }

      #endregion

      #region IEnumerable<TValue> Members

      public IEnumerator<TValue> GetEnumerator()
      {
         return _list.GetEnumerator();
      }

      #endregion

      #region IReadOnlyListDictionary<TKey,TValue> Members

      public bool ContainsValue(TValue val)
      {
         return _list.ContainsValue(val);
      }

      #endregion

      #region IEnumerable Members

      /// <summary>
      /// The non-generic enumerator is the same generic enumerator from the wrapped list.
      /// </summary>
      IEnumerator IEnumerable.GetEnumerator()
      {
         return _list.GetEnumerator();
      }

      #endregion

      #region IReadOnlyDictionary<TKey,TValue> Members


      public IEnumerable<TKey> Keys
      {
         get { return _list.Keys; }
      }

      #endregion
   }
}
