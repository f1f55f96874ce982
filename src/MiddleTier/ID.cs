using System;
using System.Data;

namespace cyteTra.MiddleTier
{
    /// <summary>
    /// An entity's key: the values of its row's primary key columns (the first column when the
    /// table has no primary key). Two IDs with equal values are equal, also when they were built
    /// apart or crossed remoting.
    /// </summary>
    [Serializable]
    public class ID
    {
        private object[] _values;

        public ID(DataRow row)
        {
            DataColumn[] key = row.Table.PrimaryKey;
            if (key.Length == 0)
                key = new DataColumn[] { row.Table.Columns[0] };
            // A deleted row keeps its key only in its original version.
            DataRowVersion version = row.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Default;
            _values = new object[key.Length];
            for (int i = 0; i < key.Length; i++)
                _values[i] = row[key[i], version];
        }

        /// <summary>
        /// A number for hashing; for a single integer key it is that integer.
        /// </summary>
        public int ToInt()
        {
            int hash = 0;
            foreach (object value in _values)
                hash = hash * 31 + (value == null ? 0 : value.GetHashCode());
            return hash;
        }

        public override bool Equals(object obj)
        {
            ID other = obj as ID;
            if ((object)other == null || other._values.Length != _values.Length)
                return false;
            for (int i = 0; i < _values.Length; i++)
                if (!object.Equals(_values[i], other._values[i]))
                    return false;
            return true;
        }

        public override int GetHashCode()
        {
            return ToInt();
        }

        /// <summary>
        /// The key values separated by commas, for example "42".
        /// </summary>
        public override string ToString()
        {
            return string.Join(",", _values);
        }

        public static bool operator ==(ID left, ID right)
        {
            if (ReferenceEquals(left, right))
                return true;
            if ((object)left == null || (object)right == null)
                return false;
            return left.Equals(right);
        }

        public static bool operator !=(ID left, ID right)
        {
            return !(left == right);
        }
    }
}
