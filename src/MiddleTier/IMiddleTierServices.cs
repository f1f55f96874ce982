/*
 * Looks up an entity manager by entity name, which is its only member.
 */
using cyteTra.Common;

namespace cyteTra.MiddleTier
{
    public interface IMiddleTierServices
    {
        IEntityManager this[string EntityName] { get; }
    }
}
