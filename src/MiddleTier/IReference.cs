/*
 * Link to a single settable entity, carrying its reference metadata.
 */
namespace cyteTra.MiddleTier
{
    public interface IReference : ILink
    {
        IEntityBase Entity { get; set; }
        IReferenceMetadata Metadata { get; }
    }
}
