/*
 * Builds an entity's relations, keyed by relation name. It adds one adapter per child relation of
 * the DataTable, then one external relation per ExternalRelationMetadata in the entity's metadata.
 */
using System.Data;
using cyteTra.Common;
namespace cyteTra.MiddleTier
{
	class RelationCollection : ReadOnlyListDictionary<string, IRelation>, IRelationCollection
	{

		public RelationCollection() : base() { }
		public RelationCollection(string key, IRelation value) : base(key, value) { }

		public RelationCollection(DataTable dt, IEntityBase ieb)
		{
			foreach (DataRelation relation in dt.ChildRelations)
			{
				// A null relation name is passed on as an empty string.
				EntityBase.RelationAdapter ra = new EntityBase.RelationAdapter(relation, relation.RelationName ?? "", ieb as EntityBase, ieb.Manager as BaseEntityManager);
				_list.Add(ra.Metadata.Name, ra);
			}
			foreach (IRelationMetadata relMetadata in ieb.Metadata.Relations)
			{
				if (relMetadata is ExternalRelationMetadata)
					_list.Add(relMetadata.Name, new ChildToParentExternalRelation(relMetadata, ieb));

			}
		}
	}
}
