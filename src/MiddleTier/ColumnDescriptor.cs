/*
 * Describes one reference column by key, name, caption and display length, taken either from a
 * field of entity metadata or from explicit arguments; Key cannot change after construction, while
 * the other three have setters.
 */
using cyteTra.Common;

namespace cyteTra.MiddleTier
{
    /// <summary>
    /// Descriptor for building Reference Columns
    /// </summary>
    public class ColumnDescriptor
    {
        private string stringKey;
        private string name;
        private string caption;
        private int length;

        public ColumnDescriptor(IEntityMetadata metadata, int idxCol)
        {
            // Key, caption and name all take the name of the field at position idxCol, and the
            // length defaults to 50.
            stringKey = ((IReadOnlyListDictionary<string, IFieldMetadata>)metadata.Fields)[idxCol].Name;
            caption = ((IReadOnlyListDictionary<string, IFieldMetadata>)metadata.Fields)[idxCol].Name;
            Name = ((IReadOnlyListDictionary<string, IFieldMetadata>)metadata.Fields)[idxCol].Name;
            length = 50;
        }
        public ColumnDescriptor(string key, string caption, string name, int length)
        {
            stringKey = key;
            this.caption = caption;
            Name = name;
            this.length = length;
        }
        internal string Key { get { return stringKey; } }
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public string Caption
        {
            get { return caption; }
            set { caption = value; }
        }
        public int Length
        {
            get { return length; }
            set { length = value; }
        }
    }
}
