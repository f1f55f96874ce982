using System;
using cyteTra;

namespace cyteTra.MiddleTier
{
	/// <summary>
	/// Specifies the name of the entity extracted from the applicaiton objects.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=false, Inherited=false)]
	public sealed class EntityNameAttribute : System.Attribute
	{
		private string _entityName;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="EntityName"></param>
		public EntityNameAttribute(string EntityName)
		{
			_entityName = EntityName;
		}

		/// <summary>
		/// Getting the entity name
		/// </summary>
		public string EntityName
		{
			get
			{
				return _entityName;
			}
		}
	}

	/// <summary>
	/// Specifies the name of the main data table in the DataSet
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=false, Inherited=false)]
	public sealed class MainDataTableAttribute : System.Attribute
	{
		private string _MainDataTable;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="MainDataTable"></param>
		public MainDataTableAttribute(string MainDataTable)
		{
			_MainDataTable = MainDataTable;
		}

		/// <summary>
		/// Getting the name of the main data table in the DataSet of the Entity
		/// </summary>
		public string MainDataTable
		{
			get
			{
				return _MainDataTable;
			}
		}
	}

	/// <summary>
	/// Specifies the parameter dataset object type for parameter validation
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=false, Inherited=true)]
	public sealed class ParametersAttribute : System.Attribute
	{
		private Type _dtoParams;
		/// <summary>
		/// This type is exposed for code that needs a parameter set when an entity has no
		/// ParametersAttribute. The attribute never applies it by itself, and a null passed to the
		/// constructor stays null.
		/// </summary>
		public static readonly Type DefaultParamDataset =
            typeof(DefaultParamDS);

        /// <summary>
		/// Constructor
		/// </summary>
		/// <param name="dtoParams"></param>
		public ParametersAttribute(Type dtoParams)
		{
			_dtoParams = dtoParams;
		}
		public Type DTOParams
		{
			get
			{
				return _dtoParams;
			}
		}    
	}

	/// <summary>
	/// Specifies whether the entity is to be logged by the Registration Mechanism of MT Universe
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=false, Inherited=true)]
	public sealed class LoggedAttribute : System.Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public LoggedAttribute()
		{
		}
	}

	/// <summary>
	/// Specifies whether the this entity is to be read only entity and will ne saved by the persistene Manager as query operation is excuted
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=false, Inherited=true)]
	public sealed class ReadOnlyAttribute : System.Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public ReadOnlyAttribute()
		{
		}
	}

	/// <summary>
	/// Specifies whether the entity is to be cached by the cache manager, so that repeated query could be prevented and read only reference table could be cached to solve performance problem
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=false, Inherited=true)]
	public sealed class CachedAttribute : System.Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public CachedAttribute()
		{
		}
	}

	/// <summary>
	/// Specifies the name and the type of the corresponding child COs
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=true, Inherited=false)]
	public sealed class COClassAttribute : System.Attribute
	{
		private Type _coType;
		private string _entityName;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="coType">Child/Composition COs type name</param>
		public COClassAttribute(Type coType) : this(String.Empty, coType)
		{}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="childEntityName">Child/Composition COs entity name</param>
		/// <param name="childCOType">Child/Composition COs type name</param>
		public COClassAttribute(string childEntityName, Type childCOType)
		{
			_entityName = childEntityName;
			_coType = childCOType;
		}

		/// <summary>
		/// Getting the type of the Child COs
		/// </summary>
		public Type COType
		{
			get
			{
				return _coType;
			}
		}

		/// <summary>
		/// Getting the entity name of the Child COs
		/// </summary>
		public string EntityName
		{
			get
			{
				return _entityName;
			}
		}
	}

	/// <summary>
	/// Specifies the name and the type of the corresponding child BOs
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=true, Inherited=false)]
	public sealed class BOClassAttribute : System.Attribute
	{
		private Type _boType;
		private string _entityName;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="boType">Child/Composition BOs type name</param>
		public BOClassAttribute(Type boType) : this(String.Empty, boType)
		{}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="childEntityName">Child/Composition BOs entity name</param>
		/// <param name="childBOType">Child/Composition BOs type name</param>
		public BOClassAttribute(string childEntityName, Type childBOType)
		{
			_entityName = childEntityName;
			_boType = childBOType;
		}

		/// <summary>
		/// Getting the type of the Child BOs
		/// </summary>
		public Type BOType
		{
			get
			{
				return _boType;
			}
		}

		/// <summary>
		/// Getting the entity name of the Child BOs
		/// </summary>
		public string EntityName
		{
			get
			{
				return _entityName;
			}
		}
	}

	/// <summary>
	/// Specifies the object type of persistence manager
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=false, Inherited=false)]
	public sealed class PersistenceManagerAttribute : System.Attribute
	{
		private Type _pmType;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="PersistenceManagerType"></param>
		public PersistenceManagerAttribute(Type PersistenceManagerType)
		{
			_pmType = PersistenceManagerType;
		}

		/// <summary>
		/// Getting the object type of persistence manager
		/// </summary>
		public Type PersistenceManagerType
		{
			get
			{
				return _pmType;
			}
		}
	}

	/// <summary>
	/// Supplies metadata describing an child relation between child and the base entity
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=true, Inherited=true)]
	public sealed class ChildEntityAttribute : System.Attribute
	{
		private string _relationName;
		private string _childFieldName;
		private string _childEntityName;
		private string _childParamFieldName;
		private string _parentEntityName;
		private string _parentFieldName;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="RelationName">Relation name of the child relation</param>
		/// <param name="ChildEntityName"></param>
		/// <param name="ChildFieldName"></param>
		/// <param name="ChildParamFieldName"></param>
		/// <param name="ParentEntityName"></param>
		/// <param name="ParentFieldName"></param>
		public ChildEntityAttribute(
			string RelationName,
			string ChildEntityName,
			string ChildFieldName,
			string ChildParamFieldName,
			string ParentEntityName,
			string ParentFieldName)
		{
			_relationName = RelationName;
			_childEntityName = ChildEntityName;
			_childFieldName = ChildFieldName;
			_childParamFieldName = ChildParamFieldName;
			_parentFieldName = ParentFieldName;
			_parentEntityName = ParentEntityName;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="RelationName"></param>
		/// <param name="ChildEntityName"></param>
		/// <param name="ChildFieldName"></param>
		/// <param name="ParentEntityName"></param>
		/// <param name="ParentFieldName"></param>
		public ChildEntityAttribute(
			string RelationName,
			string ChildEntityName,
			string ChildFieldName,
			string ParentEntityName,
			string ParentFieldName) : 
			this(RelationName,
			ChildEntityName,
			ChildFieldName,
			ChildFieldName,
			ParentEntityName,
			ParentFieldName)
		{}

		/// <summary>
		/// Getting the relation name of the child relation
		/// </summary>
		public string RelationName
		{
			get
			{
				return _relationName;
			}
		}

		/// <summary>
		/// Getting the entity name of the child/derived entity
		/// </summary>
		public string ChildEntityName
		{
			get
			{
				return _childEntityName;
			}
		}

		/// <summary>
		/// Getting the field name in the child/derived entity
		/// </summary>
		public string ChildFieldName
		{
			get
			{
				return _childFieldName;
			}
		}

		/// <summary>
		/// Getting the field name of the field in the child/derived entity associated with the field specified in the base/parent entity
		/// </summary>
		public string ChildParamFieldName
		{
			get
			{
				return _childParamFieldName;
			}
		}

		/// <summary>
		/// Getting the entity name of the base/parent entity
		/// </summary>
		public string ParentEntityName
		{
			get
			{
				return _parentEntityName;
			}
		}

		/// <summary>
		/// Getting the field name of the field in the base/parent entity associated with the field specified in the derived entity
		/// </summary>
		public string ParentFieldName
		{
			get
			{
				return _parentFieldName;
			}
		}
	}

	/// <summary>
	/// Supplies metadata describing a reference relation between the referenced entity and the parent entity
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=true, Inherited=true)]
	public sealed class ReferenceAttribute : System.Attribute
	{
		private string _parentFieldName;
		private string _referencedFieldName;
		private string _referencedEntityName;
		private string _referenceName;
		private string _parentEntityName;
		private string _referencedParamFieldName;
		private PersistenceOptions _persistenceOptions;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="ReferenceName">Relation name of the reference relation</param>
		/// <param name="ReferencedEntityName"></param>
		/// <param name="ReferencedFieldName"></param>
		/// <param name="ReferencedParamFieldName"></param>
		/// <param name="ParentEntityName"></param>
		/// <param name="ParentFieldName"></param>
		/// <param name="PersistenceOptions"></param>
		public ReferenceAttribute(string ReferenceName, 
			string ReferencedEntityName,
			string ReferencedFieldName,
			string ReferencedParamFieldName,
			string ParentEntityName,
			string ParentFieldName,
			 PersistenceOptions PersistenceOptions)
		{
			_referenceName = ReferenceName;
			_referencedEntityName = ReferencedEntityName;
			_referencedFieldName = ReferencedFieldName;
			_referencedParamFieldName = ReferencedParamFieldName;
			_parentEntityName = ParentEntityName;
			_parentFieldName = ParentFieldName;
			_persistenceOptions = PersistenceOptions;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="ReferenceName"></param>
		/// <param name="ReferencedEntityName"></param>
		/// <param name="ReferencedFieldName"></param>
		/// <param name="ParentEntityName"></param>
		/// <param name="ParentFieldName"></param>
		public ReferenceAttribute(string ReferenceName, 
			string ReferencedEntityName,
			string ReferencedFieldName,
			string ParentEntityName,
			string ParentFieldName) :
			this(ReferenceName, 
			ReferencedEntityName,
			ReferencedFieldName,
			ReferencedFieldName,
			ParentEntityName,
			ParentFieldName,
			 PersistenceOptions.Default)
		{}
		
		/// <summary>
		/// Getting the relation name of the reference relation
		/// </summary>
		public string ReferenceName
		{
			get
			{
				return _referenceName;
			}
		}

		/// <summary>
		/// Getting the field name in the parent entity
		/// </summary>
		public string ParentFieldName
		{
			get
			{
				return _parentFieldName;
			}
		}

		/// <summary>
		/// Getting the field name in the referenced entity
		/// </summary>
		public string ReferencedFieldName
		{
			get
			{
				return _referencedFieldName;
			}
		}

		/// <summary>
		/// Getting the entity name of the referenced entity
		/// </summary>
		public string ReferencedEntityName
		{
			get
			{
				return _referencedEntityName;
			}
		}

		/// <summary>
		/// Getting the field name of the field in the referenced entity associated with the field specified in the parent entity
		/// </summary>
		public string ReferencedParamFieldName
		{
			get
			{
				return _referencedParamFieldName;
			}
		}

		/// <summary>
		/// Getting the entity name of the parent entity
		/// </summary>
		public string ParentEntityName
		{
			get
			{
				return _parentEntityName;
			}
		}

		/// <summary>
		/// Getting the persistence options that the reference table will take care during dataset save operation
		/// </summary>
		public PersistenceOptions PersistenceOptions
		{
			get
			{
				return _persistenceOptions;
			}
		}
	}

	/// <summary>
	/// Inherited is true, so a subclass carries its parent's base-entity link unless it declares
	/// its own. Only one link is allowed per class.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=false, Inherited=true)]
	public sealed class BaseEntityAttribute : System.Attribute
	{
		private string _baseFieldName;
		private string _derivedFieldName;
		private string _baseEntityName;

		/// <summary>
		/// The base field in the base entity is matched with the derived field in this entity.
		/// Names are stored as given, without checks.
		/// </summary>
		public BaseEntityAttribute(string baseEntityName, string baseFieldName, string derivedFieldName)
		{
			_baseEntityName = baseEntityName;
			_baseFieldName = baseFieldName;
			_derivedFieldName = derivedFieldName;
		}

		public string BaseEntityName
		{
			get
			{
				return _baseEntityName;
			}
		}

		public string BaseFieldName
		{
			get
			{
				return _baseFieldName;
			}
		}

		public string DerivedFieldName
		{
			get
			{
				return _derivedFieldName;
			}
		}
	}
	
	/// <summary>
	/// To support MT Object event messaging mechanism
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=false, Inherited=false)]
	public sealed class IDNameAttribute : System.Attribute
	{
		private string _idName;
		public IDNameAttribute(string IDName)
		{
			_idName = IDName;
		}
		public string IDName
		{
			get
			{
				return _idName;
			}
		}
	}

	/// <summary>
	/// Supplies metadata describing identity fields for child entities
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=true, Inherited=false)]
	public sealed class IdentityFieldAttribute : System.Attribute
	{
		private string _identityField;
		private string _entityName;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="identityField">Identity field name</param>
		public IdentityFieldAttribute(string identityField): this(String.Empty, identityField)
		{}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="childEntityName">Entity name of the child entity</param>
		/// <param name="identityField">Identity field name</param>
		public IdentityFieldAttribute(string childEntityName, string identityField)
		{
			_entityName = childEntityName;
			_identityField = identityField;
		}

		/// <summary>
		/// Getting the name of the identity field of the Child/Derived entities
		/// </summary>
		public string IdentityField
		{
			get
			{
				return _identityField;
			}
		}

		/// <summary>
		/// Getting the entity name of the Child/Composition/Derived entities
		/// </summary>
		public string EntityName
		{
			get
			{
				return _entityName;
			}
		}
	}

	/// <summary>
	/// Specifies the save sequence of the tables in the dataset
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=false, Inherited=false)]
	public sealed class DataSetSaveOrderAttribute : System.Attribute
	{
		/// <summary>
		/// The array is handed out as is, so a caller that changes an element changes the order
		/// seen by every later reader of this attribute instance.
		/// </summary>
		private string[] _tableNames;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="TableNames">The the comma-sapper list of all the tables in the dataset</param>
		public DataSetSaveOrderAttribute(string TableNames)
		{
			// Split keeps every piece as given, so spaces after commas stay part of the table
			// names and an empty input yields one empty name. A null list throws when the
			// attribute is read through reflection, not at compile time.
			_tableNames = TableNames.Split(',');
		}

		/// <summary>
		/// Getting the array of table names
		/// </summary>
		public string[] TableNames
		{
			get
			{
				return _tableNames;
			}
		}
	}

	/// <summary>
	/// Specifies whether to report the error occurred in the bulk save
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=false, Inherited=false)]
	public sealed class BulkErrorReportingAttribute : System.Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public BulkErrorReportingAttribute()
		{
		}
	}
}
