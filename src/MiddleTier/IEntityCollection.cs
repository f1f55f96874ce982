/*
 * Bindable list of entities keyed by ID. It can be filtered by EntityState and exposes its
 * relation.
 */
using cyteTra.Common;

namespace cyteTra.MiddleTier
{
    public interface IEntityCollection<T> : IBindableListDictionary<ID, T>
    {
        IReadOnlyListDictionary<ID, T> Select(EntityState state);
        IRelation Relation { get; }
    }
}
