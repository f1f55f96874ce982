/*
 * Defines list dictionaries: collections kept in insertion order whose values can be read by key
 * or by position, and whose enumeration yields values only. ListDictionary stores keys and values
 * in two parallel lists that Add, Remove and Clear always change together, so index i of each list
 * belongs to the same entry. ReadOnlyListDictionary exposes only the reading members and forwards
 * each one to the list in _list, which subclasses fill through that protected internal field.
 * Lookups are linear scans, and duplicate keys are accepted.
 */
using System.Collections;
using System.Collections.Generic;

namespace cyteTra.Common
{
    /// <summary>
    /// Values looked up by key. Enumerating it gives the values.
    /// </summary>
    public interface IReadOnlyDictionary<TKey, TValue> : IEnumerable<TValue>
    {
        TValue this[TKey key] { get; }
        int Count { get; }
        bool ContainsKey(TKey key);
        IEnumerable<TKey> Keys { get; }
    }

    /// <summary>
    /// Values looked up by position.
    /// </summary>
    public interface IReadOnlyList<TValue> : IEnumerable<TValue>
    {
        TValue this[int index] { get; }
        int IndexOf(TValue val);
    }

    /// <summary>
    /// Values kept in the order they were added, looked up by key or by position.
    /// </summary>
    public interface IReadOnlyListDictionary<TKey, TValue> : IReadOnlyDictionary<TKey, TValue>, IReadOnlyList<TValue>
    {
        bool ContainsValue(TValue val);
    }

    public interface IListDictionary<TKey, TValue> : IReadOnlyListDictionary<TKey, TValue>
    {
        void Add(TKey key, TValue value);
        /// <summary>
        /// Removes by value, not by key.
        /// </summary>
        void Remove(TValue value);
        void Clear();
    }

    /// <summary>
    /// Keys and values in two parallel lists, in the order they were added. A key found more than
    /// once gives its first value.
    /// </summary>
    public class ListDictionary<TKey, TValue> : IListDictionary<TKey, TValue>
    {
        /// <summary>
        /// Parallel to _values: _keys[i] is the key of _values[i], which holds only because every
        /// change touches both lists at the same index.
        /// </summary>
        private List<TKey> _keys = new List<TKey>();
        private List<TValue> _values = new List<TValue>();

        /// <summary>
        /// No duplicate check: adding key a twice keeps both entries, and the key indexer then
        /// returns the first.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            _keys.Add(key);
            _values.Add(value);
        }

        /// <summary>
        /// Finds the first entry whose value is equal to value and drops its key and value
        /// together; with entries (a,x), (b,y), (c,x), Remove(x) leaves (b,y), (c,x). A value that
        /// is absent is ignored.
        /// </summary>
        public void Remove(TValue value)
        {
            int index = _values.IndexOf(value);
            if (index < 0)
                return;
            _keys.RemoveAt(index);
            _values.RemoveAt(index);
        }

        public void Clear()
        {
            _keys.Clear();
            _values.Clear();
        }

        public TValue this[TKey key]
        {
            get
            {
                // IndexOf scans from the start, so lookups slow as Count grows, and the first of
                // duplicate keys wins.
                int index = _keys.IndexOf(key);
                if (index < 0)
                    throw new KeyNotFoundException("The key " + key + " is not in the list.");
                return _values[index];
            }
        }

        /// <summary>
        /// When TKey is int, an int argument binds here rather than to the key indexer, since C#
        /// prefers the overload whose parameter type is not a type parameter; an index out of range
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public TValue this[int index]
        {
            get { return _values[index]; }
        }

        public int Count
        {
            get { return _values.Count; }
        }

        public bool ContainsKey(TKey key)
        {
            return _keys.Contains(key);
        }

        public bool ContainsValue(TValue val)
        {
            return _values.Contains(val);
        }

        public int IndexOf(TValue val)
        {
            return _values.IndexOf(val);
        }

        public IEnumerable<TKey> Keys
        {
            // Returns the inner key list itself, so it shows later Adds and Removes.
            get { return _keys; }
        }

        public IEnumerator<TValue> GetEnumerator()
        {
            // Changing the dictionary during enumeration makes the List enumerator throw
            // InvalidOperationException.
            return _values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A read-only view of a list dictionary; subclasses fill the list they hold in _list.
    /// </summary>
    public class ReadOnlyListDictionary<TKey, TValue> : IReadOnlyListDictionary<TKey, TValue>
    {
        /// <summary>
        /// The wrapper holds this list, not a copy, so entries added to it, by a subclass or by
        /// whoever passed it in, show through the read-only members.
        /// </summary>
        protected internal IListDictionary<TKey, TValue> _list;

        public ReadOnlyListDictionary()
        {
            _list = new ListDictionary<TKey, TValue>();
        }

        public ReadOnlyListDictionary(TKey key, TValue value) : this()
        {
            _list.Add(key, value);
        }

        /// <summary>
        /// Shares the given list, so later changes made through it remain visible here.
        /// </summary>
        public ReadOnlyListDictionary(IListDictionary<TKey, TValue> list)
        {
            _list = list;
        }

        public TValue this[TKey key]
        {
            get { return _list[key]; }
        }

        public TValue this[int index]
        {
            get { return _list[index]; }
        }

        public int Count
        {
            get { return _list.Count; }
        }

        public bool ContainsKey(TKey key)
        {
            return _list.ContainsKey(key);
        }

        public bool ContainsValue(TValue val)
        {
            return _list.ContainsValue(val);
        }

        public int IndexOf(TValue val)
        {
            return _list.IndexOf(val);
        }

        public IEnumerable<TKey> Keys
        {
            get { return _list.Keys; }
        }

        public IEnumerator<TValue> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
