/*
 * Field metadata of an entity type, keyed by name, plus the names of its primary key fields.
 */
using cyteTra.Common;

namespace cyteTra.MiddleTier
{
    public interface IFieldCollectionMetadata : IReadOnlyListDictionary<string, IFieldMetadata>
    {
        string[] PK { get; }

    }
}
