/*
 * Read-only lookup of an entity's fields by name, together with their collection metadata.
 */
using cyteTra.Common;

namespace cyteTra.MiddleTier
{
    public interface IFieldCollection : IReadOnlyListDictionary<string, IField>
    {
        IFieldCollectionMetadata Metadata { get; }
    }
}
