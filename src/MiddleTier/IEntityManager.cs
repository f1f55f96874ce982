/*
 * Entry point for one entity type. It creates new entities and loads a single entity or a list,
 * either from a parameter entity or by ID, with Full variants of both loads.
 */
namespace cyteTra.MiddleTier
{
    public interface IEntityManager
    {
        IEntityMetadata Metadata { get; }
        IEntityBase Parameters { get; }
        IEntityBase CreateNew();
        IEntityBase GetEntity(IEntityBase Params);
        IEntityBase GetEntityByID(object ID);
        IEntityListWrapper GetEntities(IEntityBase Params);
        IEntityBase GetEntityFull(IEntityBase Params);
        IEntityListWrapper GetEntitiesFull(IEntityBase Params);
    }
}
