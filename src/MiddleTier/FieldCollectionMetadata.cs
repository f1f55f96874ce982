using System.Data;
using cyteTra.Common;

namespace cyteTra.MiddleTier
{
    /// <summary>
    /// The fields of a table, one per column in column order, as the entity's fields are; the _TS_
    /// column is left out as it is there.
    /// </summary>
    internal class FieldCollectionMetadata : ReadOnlyListDictionary<string, IFieldMetadata>, IFieldCollectionMetadata
    {
        private string[] _pk;

        internal FieldCollectionMetadata(DataTable table)
        {
            foreach (DataColumn dc in table.Columns)
                if (dc.ColumnName != "_TS_")
                    _list.Add(dc.ColumnName, new FieldMetadata(dc));
            _pk = new string[table.PrimaryKey.Length];
            for (int i = 0; i < _pk.Length; i++)
                _pk[i] = table.PrimaryKey[i].ColumnName;
        }

        /// <summary>
        /// The first fields followed by those of the second that the first lacks; the key is the
        /// second's.
        /// </summary>
        internal FieldCollectionMetadata(IFieldCollectionMetadata first, IFieldCollectionMetadata second)
        {
            foreach (IFieldMetadata field in first)
                _list.Add(field.Name, field);
            foreach (IFieldMetadata field in second)
                if (!_list.ContainsKey(field.Name))
                    _list.Add(field.Name, field);
            _pk = second.PK;
        }

        public string[] PK
        {
            get { return _pk; }
        }
    }
}
