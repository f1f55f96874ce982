/*
 * Defines the name-keyed collections of an entity's relations and references and of their
 * metadata, all list dictionaries in the order they were built. ReferenceCollection makes one
 * Reference for each reference in the entity's metadata, and RelationCollectionMetadata makes one
 * RelationMetadata for each child DataRelation of a table.
 */
using System.Data;
using cyteTra.Common;

namespace cyteTra.MiddleTier
{
    public interface IRelationCollection : IReadOnlyListDictionary<string, IRelation>
    {
    }

    public interface IReferenceCollection : IReadOnlyListDictionary<string, IReference>
    {
    }

    public interface IRelationCollectionMetadata : IReadOnlyListDictionary<string, IRelationMetadata>
    {
    }

    public interface IReferenceCollectionMetadata : IReadOnlyListDictionary<string, IReferenceMetadata>
    {
    }

    /// <summary>
    /// The references of one entity: a Reference per reference in its metadata, by name.
    /// </summary>
    internal class ReferenceCollection : ReadOnlyListDictionary<string, IReference>, IReferenceCollection
    {
        internal ReferenceCollection() { }

        /// <summary>
        /// Entries follow the order of entity.Metadata.References, so Metadata must already be
        /// available when this runs.
        /// </summary>
        internal ReferenceCollection(EntityBase entity)
        {
            foreach (IReferenceMetadata md in entity.Metadata.References)
                _list.Add(md.Name, new Reference(md, entity));
        }
    }

    internal class RelationCollectionMetadata : ReadOnlyListDictionary<string, IRelationMetadata>, IRelationCollectionMetadata
    {
        internal RelationCollectionMetadata() { }

        /// <summary>
        /// A relation per child DataRelation of the entity's table, by relation name.
        /// </summary>
        internal RelationCollectionMetadata(DataTable table, IEntityMetadata parent, RootEntityMetadata root)
        {
            // ChildRelations holds the relations in which this table is the parent; for the Orders
            // table of OrderDS that is just Orders_OrderLines.
            foreach (DataRelation dr in table.ChildRelations)
                Add(new RelationMetadata(dr, parent, root));
        }

        /// <summary>
        /// Duplicate names are not rejected; a lookup by name then returns the first one added.
        /// </summary>
        internal void Add(IRelationMetadata md)
        {
            _list.Add(md.Name, md);
        }
    }

    internal class ReferenceCollectionMetadata : ReadOnlyListDictionary<string, IReferenceMetadata>, IReferenceCollectionMetadata
    {
        internal void Add(IReferenceMetadata md)
        {
            _list.Add(md.Name, md);
        }
    }
}
