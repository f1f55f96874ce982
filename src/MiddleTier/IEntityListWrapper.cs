/*
 * Entity whose content is a child list. GetEntities returns this type.
 */
namespace cyteTra.MiddleTier
{
    public interface IEntityListWrapper : IEntityBase
    {
        IEntityCollection ChildList { get; }
    }
}
