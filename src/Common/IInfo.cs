/*
 * Read-only lookup of an object value by property name.
 */
namespace cyteTra.Common
{
    public interface IInfo
    {
        object this[string property] { get; }
    }
}
