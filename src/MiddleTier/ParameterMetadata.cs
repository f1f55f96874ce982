/*
 * Describes the parameter dataset used to filter an entity, resolved by reflection from
 * attributes. Without ParametersAttribute on the entity's DataSet type it falls back to
 * DefaultParamDS and EntityBaseParam. Otherwise the DTO type comes from that attribute, and the CO
 * and BO types come from attributes on the DTO type. The ID name comes from IDNameAttribute or
 * from the first column of the DTO's first table. Fields is built lazily from an instance of the
 * DTO.
 */
using System;
using System.Data;
using cyteTra.Common;

namespace cyteTra.MiddleTier
{
   internal class ParameterMetadata : IParameterMetadata
   {
      internal Type _dtoParam;
      internal Type _coType;
      internal Type _boType;
      internal string _filteredEntityName;
      internal string _idName;
      private IFieldCollectionMetadata _fields;

      internal ParameterMetadata(Type entityDSType, string filteredEntityName)
      {
         _filteredEntityName = filteredEntityName;
         ParametersAttribute[] pas = (ParametersAttribute[])entityDSType.GetCustomAttributes(typeof(ParametersAttribute), false);
         // Only the first ParametersAttribute is used; inherited attributes are not searched.
         if (pas.Length == 0)
         {
            _dtoParam = typeof(DefaultParamDS);
            _coType = typeof(EntityBaseParam);
         }
         else
         {
            _dtoParam = pas[0].DTOParams;
            COClassAttribute[] coAttr = (COClassAttribute[])_dtoParam.GetCustomAttributes(typeof(COClassAttribute), false);
            if (coAttr.Length == 0)
               _coType = typeof(EntityBaseParam);
            else
               _coType = coAttr[0].COType;

            BOClassAttribute[] boAttr = (BOClassAttribute[])_dtoParam.GetCustomAttributes(typeof(BOClassAttribute), false);
            // _boType stays null when the DTO has no BOClassAttribute, and also on the default
            // path above.
            if (boAttr.Length > 0)
               _boType = boAttr[0].BOType;
         }
         IDNameAttribute[] idAttr = (IDNameAttribute[])_dtoParam.GetCustomAttributes(typeof(IDNameAttribute), false);
         if (idAttr.Length > 0)
            _idName = idAttr[0].IDName;
         else
         {
            // The true argument lets a non-public constructor be used; the instance exists only to
            // read its first column name, e.g. a first column "OrderID" becomes the ID name.
            DataSet ds = (DataSet)Activator.CreateInstance(_dtoParam, true);
            _idName = ds.Tables[0].Columns[0].ColumnName;
         }
      }
      #region IParameterMetadataIMP
      public Type DTO { get { return _dtoParam; } }
      public Type COType { get { return _coType; } }
      public Type BOType { get { return _boType; } }
      /// <summary>
      /// For a filtered entity named "Order" this gives "OrderParam".
      /// </summary>
      public string Name { get { return _filteredEntityName + "Param"; } }
      public bool Cached { get { return false; } }
      public bool ReadOnly { get { return false; } }
      public bool Logged { get { return false; } }
      public string IDName { get { return _idName; } }
      public string IdentityField { get { return null; } }
      public IFieldCollectionMetadata Fields 
      {
         get
         {
            if (_fields == null)
            {
               // Unlike the constructor, this overload needs a public parameterless constructor;
               // the result is cached after the first read.
               DataSet ds = Activator.CreateInstance(_dtoParam) as DataSet;
               _fields = new FieldCollectionMetadata(ds.Tables[0]);
            }
            return _fields;
         }
      }
      public IRelationCollectionMetadata Relations { get { return null; } }
      public string FullPath { get { return this.Name; } }
      public IReferenceCollectionMetadata References { get { return null; } }
      #endregion
   }
}
