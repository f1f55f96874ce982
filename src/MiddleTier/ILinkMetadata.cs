/*
 * Describes a link between a parent and a child entity type, naming the parent field, the child
 * field and the child parameter field.
 */
namespace cyteTra.MiddleTier
{
    public interface ILinkMetadata
    {
        string Name { get; }
        IEntityMetadata Parent { get; }
        IEntityMetadata Child { get; }
        string ParentField { get; }
        string ChildField { get; }
        string ChildParamField { get; }
    }
}
