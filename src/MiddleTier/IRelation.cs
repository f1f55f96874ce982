/*
 * Link to a collection of child entities, carrying its relation metadata.
 */
namespace cyteTra.MiddleTier
{
    public interface IRelation : ILink
    {
        IEntityCollection Entities { get; }
        IRelationMetadata Metadata { get; }
    }
}
