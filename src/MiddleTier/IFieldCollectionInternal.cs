/*
 * Internal field collection that adds a Delete operation the public interface lacks.
 */
namespace cyteTra.MiddleTier
{
    interface IFieldCollectionInternal : IFieldCollection
    {
        void Delete();
    }
}
