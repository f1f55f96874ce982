/*
 * Describes a parent-child link between entity metadata. Built from a DataRelation, the child
 * metadata is resolved lazily and the link fields come from the relation's columns. Built from a
 * name and an explicit child, there is no DataRelation and the base fields are empty.
 * ExternalRelationMetadata links to another root entity, looked up by name in MTServices, and
 * takes its field names from a ChildEntityAttribute.
 */
using System.Data;
using cyteTra.Common;

namespace cyteTra.MiddleTier
{
   internal class RelationMetadata : IRelationMetadata
   {
      internal DataRelation _dr;
      internal IEntityMetadata _pm;
      internal IContainedEntityMetadata _cm;
      internal RootEntityMetadata _rem;
      internal string _relationName;
      
      internal RelationMetadata(DataRelation dr, IEntityMetadata ParentMetadata, IRootEntityMetadata RootMetadata)
      {
         _dr = dr;
         _pm = ParentMetadata;
         _rem = (RootEntityMetadata)RootMetadata;
         // A relation without a name gets an empty string, so Name is never null on this path.
         _relationName = _dr.RelationName ?? "";
      }

      internal RelationMetadata(string relationName, IEntityMetadata ParentMetadata, IEntityMetadata ChildMetadata, IRootEntityMetadata RootMetadata)
      {
         _relationName = relationName;
         _pm = ParentMetadata;
         _cm = (IContainedEntityMetadata)ChildMetadata;
         _rem = (RootEntityMetadata)RootMetadata;
      }

      #region RelationMetadataIMP
      public string Name { get { return this._relationName; } }
      public IEntityMetadata Parent { get { return _pm; } }
      public IEntityMetadata Child
      {
         get
         {
            // On first read, metadata already registered in the root's MetadataList under the
            // child table name is reused. Otherwise new metadata is created and registered, so
            // later relations to the same table share one instance.
            if (_cm == null)
            {
               if (_rem.MetadataList.ContainsKey(_dr.ChildTable.TableName))
                  _cm = _rem.MetadataList[_dr.ChildTable.TableName];
               else
               {
                  _cm = new ContainedEntityMetadata(_dr.ChildTable, _pm, _rem);
                  _rem.MetadataList[_dr.ChildTable.TableName] = _cm;
               }
            }
            return _cm;
         }
      }
      #endregion
      
      #region ILinkMetadataIMP
      
      /// <summary>
      /// Only the first parent column is reported, so a multi-column key shows just its first
      /// column; without a DataRelation the result is empty.
      /// </summary>
      public virtual string ParentField { get { if (_dr == null)
                                                   return string.Empty;
                                                return _dr.ParentColumns[0].ColumnName; } }
      public virtual string ChildField { get { if (_dr == null)
                                                   return string.Empty;
      return _dr.ChildColumns[0].ColumnName; } }
      /// <summary>
      /// In the base class the parameter field is the child field itself.
      /// </summary>
      public virtual string ChildParamField { get { return ChildField; } }
      #endregion
   }

   internal class ExternalRelationMetadata : RelationMetadata
   {
      internal string _childField;
      internal string _parentField;
      internal string _childParamField;
      /// <summary>
      /// The looked-up entity's metadata is passed both as child and as root, so it must be
      /// RootEntityMetadata or the base constructor's cast throws.
      /// </summary>
      internal ExternalRelationMetadata(IEntityMetadata pm, ChildEntityAttribute attr)
         :
         base(attr.RelationName, pm, MTServices.Instance[attr.ChildEntityName].Metadata, (IRootEntityMetadata)MTServices.Instance[attr.ChildEntityName].Metadata)
      {
         _childField = attr.ChildFieldName;
         _childParamField = attr.ChildParamFieldName;
         _parentField = attr.ParentFieldName;
      }
      #region ILinkMetadataIMP
      public override string ParentField { get { return _parentField; } }
      public override string ChildField { get { return _childField; } }
      public override string ChildParamField { get { return _childParamField; } }
      #endregion
   }
}
