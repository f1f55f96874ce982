/*
 * Contract for an entity: its manager and metadata, its fields, relations and references, its
 * state and change flag, key and ID, changing and changed events, Save and Delete, and its parent
 * entity.
 */
using cyteTra.Common;
namespace cyteTra.MiddleTier
{
    public interface IEntityBase
    {
        IEntityManager Manager { get; }
        IEntityMetadata Metadata { get; }
        IFieldCollection Fields { get; }
        IRelationCollection Relations { get; }
        IReferenceCollection References { get; }
        EntityState State { get; }
        bool IsChanged { get; }
        string Key { get; }
        ID ID { get; }
        bool ReadOnly { get; }
        event EntityChangingEventHandler<object> Changing;
        event EntityChangedEventHandler<object> Changed;
        void Save();
        void Delete();
        IEntityBase Parent { get; }
    }
}
