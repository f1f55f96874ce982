/*
 * Looks up entity managers by entity name, lists the entity names, and takes a write-only server
 * name.
 */
using System.Collections.Generic;
namespace cyteTra.MiddleTier
{
    public interface IMTModuleManager
    {
        IEntityManager this[string EntityName] { get; }
        IEnumerable<string> EntityList { get; }
        string BOServerName { set; }
    }
}
