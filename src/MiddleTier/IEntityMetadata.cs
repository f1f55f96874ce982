/*
 * Describes an entity type: its name and full path, its cached, read-only and logged flags, its ID
 * and identity field names, and the metadata of its fields, relations and references.
 */
using cyteTra.Common;

namespace cyteTra.MiddleTier
{
    public interface IEntityMetadata
    {
        string Name { get; }
        string FullPath { get; }
        bool Cached { get; }
        bool ReadOnly { get; }
        bool Logged { get; }
        string IDName { get; }
        string IdentityField { get; }
        IFieldCollectionMetadata Fields { get; }
        IRelationCollectionMetadata Relations { get; }
        IReferenceCollectionMetadata References { get; }

    }
}
