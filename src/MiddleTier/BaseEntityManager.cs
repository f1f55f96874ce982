/*
 * Turns DataSets from a persistence manager into entity objects and entity collections. The base
 * class keeps the root metadata and a one-row default parameter DataSet, but derived classes must
 * supply PersistenceManager and GetEntityType, which throw here. Reads send a parameter entity
 * through OnGetData, which validates it and converts it to a DataSet. The result is wrapped as one
 * root entity or as an EntityBaseWrapper. The "Full" variants open a fresh session Guid and close
 * it in a finally block, while Guid.Empty means no session.
 */
using System;
using cyteTra.Common;
using System.Data;



namespace cyteTra.MiddleTier
{
	internal class BaseEntityManager: MarshalByRefObject, IEntityManager
	{
        #region fields

        /// <summary>
        /// One-row default parameter DataSet built at construction. GetParamDS hands it out as-is
        /// when no parameter entity is given, and Parameters hands out copies of it.
        /// </summary>
        internal DataSet _params;
        protected IRootEntityMetadata _metadata;
        private EntityBaseDerived.MetadataAdapter ma;
        #endregion

		internal BaseEntityManager(IRootEntityMetadata Metadata)
		{
			
			//load entity metadata from configuration
			//This configuration is generated from the BOL
			_metadata = Metadata;
			_params = GetParameters();
			
		}
		/// <summary>
		/// Leaves _metadata and _params unset, so members that read them need these values assigned
		/// first.
		/// </summary>
		internal BaseEntityManager() {
		
		}

		#region Access to persistence manager
		internal IRootEntityMetadata InternalMetadata {
			get {
				return _metadata;
			}
		}

		internal virtual IPersistenceManager PersistenceManager
		{
			get {
				throw new Exception("Use only in derived classes");
			}
		}
		#endregion
		#region IEntityManager Members
		public IEntityMetadata Metadata
		{
			get
			{
				// Without a base entity the root metadata is returned directly. Otherwise a
				// MetadataAdapter over base and root metadata is built on first use and cached in
				// ma.
				if(_metadata.BaseEntity == null)
					return _metadata;
				if(ma == null)
					ma = new EntityBaseDerived.MetadataAdapter(_metadata.BaseEntity, _metadata);
				return ma;
			}
		}
#endregion

		private DataSet GetParameters()
		{
			
			// The DTO may have a non-public constructor (nonPublic is true). Its first table gets
			// one blank row, which holds the default parameter values.
			DataSet Params = (DataSet)Activator.CreateInstance(_metadata.Parameter.DTO, true);
			DataRow dr = Params.Tables[0].NewRow();
			Params.Tables[0].Rows.Add(dr);
			return Params;
		}
#region persistence
	#region internal calls to persistence manager
		internal virtual DataSet GetDataSet(DataSet par)
		{
			throw new Exception("Use only for derived classes");
		}
	#endregion
		private DataSet GetParamDS(IEntityBase icob){
			// A null parameter entity means "use the defaults". Otherwise a cancelled validation
			// throws with the handler's message before any data is fetched, and the parameter must
			// be an EntityBaseParam.
			if(icob == null)
				return this._params;
			CancelMessageEventArgs e = new CancelMessageEventArgs();
			(icob as EntityBaseParam).InternalOnValidating(e);
			if(e.Cancel)
				throw new Exception(e.Message);
			return ((EntityBaseParam)icob).GetDataSet();
		}


#region IEntityManager Members

		public IEntityBase GetEntity(IEntityBase icob)
		{
			return GetEntity(icob, Guid.Empty);
		}
		
		public IEntityBase GetEntityFull(IEntityBase icob)
		{
			// Entities read with Guid.Empty skip reference loading in Reference.OnGet. A real
			// session id lets OnGet load references within the same session before it is closed.
			Guid sessionID = System.Guid.NewGuid();
			IEntityBase e = null;
            try
            {
                e = GetEntity(icob, sessionID);
            }
            finally
            {
                //Guarantee to close session if anything goes wrong.
                PersistenceManager.CloseSession(sessionID);
            }
			return e;
		}

		internal IEntityBase GetEntity(IEntityBase icob, Guid sessionID){
			DataSet ds = OnGetData(icob, false, sessionID);
			if(ds == null)
				return null;
			// Only the first row of the main table becomes the entity, so an empty table yields
			// null.
			EntityBase eb = CreateRootEntity(ds.Tables[_metadata.MainDataTable]);
			if(eb == null)
				return null;
			// The session id is set before InternalOnGet so that loads triggered there reuse the
			// same session.
			eb._sessionID = sessionID;
			eb.InternalOnGet();// maybe pass paramters if it needs to do stuff
							//like arriba method call invocation
			return eb;
		}

		public IEntityBase GetEntityByID(object ID)
		{
			string fieldName = _metadata.Parameter.IDName;
			// The ID is written into a fresh Parameters copy, so the shared defaults in _params
			// stay unchanged.
			if(!_metadata.Parameter.Fields.ContainsKey(fieldName))
				throw new Exception("Parameters for entity " + _metadata.Name + " does not contain field " + fieldName);
			
			IEntityBase param = this.Parameters;
			try {
				param.Fields[fieldName].Value = ID;
			} catch{
				throw new Exception("Could not set value " + ID +
					"for the field " +  fieldName + " of entity " + _metadata.Name);
			}

			return GetEntity(param);
		}

		protected virtual DataSet OnGetData(IEntityBase icob, bool Wrapped, Guid sessionID)
		{
            // Wrapped is false for single-entity reads and true for GetEntities collection reads.
            return PersistenceManager.GetData(this._metadata, GetParamDS(icob), Wrapped, sessionID);		
		}
#region save
		internal Exception SaveEntity(IEntityBase iebp, out DataSet dsOut, bool Wrapped)
		{
			return OnSaveData(iebp, out dsOut, Wrapped);
		}

		protected virtual Exception OnSaveData(IEntityBase iebp, out DataSet dsOut, bool Wrapped)
		{
            // Failures come back as the returned Exception rather than being thrown. dsOut
            // receives the DataSet produced by the save.
            return this.PersistenceManager.SaveData(this._metadata, (iebp as EntityBase).dsData, out dsOut, Wrapped);
		}
#endregion
#region collection with or without sessions
		public IEntityListWrapper GetEntitiesFull(IEntityBase icob)
		{
			Guid sessionID = System.Guid.NewGuid();
			EntityBaseWrapper wrapper = null;
			try
			{
                
                wrapper = (EntityBaseWrapper)GetEntities(icob, sessionID);

			}
			finally
			{
				//Guarantee to close session if anything goes wrong.
				this.PersistenceManager.CloseSession(sessionID);
			}
			return wrapper;
			

		}
		public IEntityListWrapper GetEntities(IEntityBase icob)
		{
			return (EntityBaseWrapper)GetEntities(icob, Guid.Empty);
		}

		internal IEntityListWrapper GetEntities(IEntityBase icob, Guid sessionID)
		{
			// Unlike GetEntity, an empty result still produces a wrapper; only a null DataSet
			// yields null.
			DataSet ds = OnGetData(icob, true, sessionID);
			if(ds == null)
				return null;
			EntityBaseWrapper wrapper = CreateEntityCollection(ds);
			wrapper._sessionID = sessionID;
			wrapper.InternalOnGet();// maybe pass paramters if it needs to do stuff
			//like arriba method call invocation
			return wrapper;
		}
#endregion

#endregion
#endregion

		protected internal virtual Type GetEntityType(IContainedEntityMetadata md)
		{
			throw new Exception("Use only for derived classes");
		}
		
		internal EntityBase CreateRootEntity(DataTable dt){
			if(dt.Rows.Count == 0)
				return null;
			return CreateEntity(dt.Rows[0], _metadata, true);
		}

		internal EntityBase CreateEntity(DataRow dr, IContainedEntityMetadata md, bool isRoot){
			// The concrete type comes from the derived GetEntityType. Metadata is attached before
			// the row is set.
			EntityBase eb = Activator.CreateInstance(GetEntityType(md)) as EntityBase; 
			eb.SetMetadata(this, md);
			eb.SetData(dr);
			eb.IsRoot = isRoot;
			return eb;
		}

		internal EntityBaseWrapper CreateEntityCollection(System.Data.DataSet dsData){
			EntityBaseWrapper wrapper = new EntityBaseWrapper(dsData, this);
			wrapper.IsRoot = true;
			return wrapper;
		}

        
		private DataSet New()
		{
            // Builds the blank DataSet for CreateNew: one new row in the main table, prepared with
            // PrepareDataSet(false).
            DataSet ds = ((DataSet)Activator.CreateInstance(_metadata.DTO, true));
			DataTable dt = ds.Tables[_metadata.MainDataTable];
			DataRow dr = dt.NewRow() ;
			dt.Rows.Add(dr);
			Util.PrepareDataSet(ds, false);
			return ds;
		}

		internal DataSet GetEmptyDataset()
		{
            DataSet ds = ((DataSet)Activator.CreateInstance(_metadata.DTO, true));
			Util.PrepareDataSet(ds, false); // dont need extended props added
			return ds;
		}

        #region IEntityManager Members

        public IEntityBase Parameters
        {
            get
            {
                EntityBaseParam eb = (EntityBaseParam)Activator.CreateInstance(_metadata.Parameter.COType);
                // The type must cast to EntityBaseParam, and a type that is also an EntityBase is
                // rejected.
                if (eb is EntityBase)
                    throw new Exception("Parameters class for entity " + _metadata.Name + " should derive from " + "EntityBaseParam, not EntityBase");
                eb.SetMetadata(this, _metadata.Parameter);
                // Copies _params so edits to the returned parameters never alter the shared
                // defaults.
                eb.SetData(_params.Copy().Tables[0].Rows[0]);

                eb.InternalOnGet();
                return eb;
            }
        }

        public IEntityBase CreateNew()
        {
            DataSet ds = New();
            EntityBase eb = CreateRootEntity(ds.Tables[_metadata.MainDataTable]);
            // New entities get InternalOnNew instead of InternalOnGet.
            eb.InternalOnNew();// maybe pass paramters if it needs to do stuff
            //like arriba method call invocation
            return eb;
        }
        #endregion
    }
}
