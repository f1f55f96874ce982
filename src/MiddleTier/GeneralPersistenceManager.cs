/*
 * Serves data calls for an entity either through business objects, when Util.HasBODefined reports
 * classes for it, or straight through the entity manager's persistence manager. GetData keeps one
 * ServerEntityManager under a lock and rebuilds it only when the entity name changes. SaveData
 * builds a fresh manager on each call. CloseSession uses the kept manager, so it only reaches a
 * session after GetData has run.
 */
using System;
using cyteTra.Common;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace cyteTra.MiddleTier
{
   internal class GeneralPersistenceManager : MarshalByRefObject, IPersistenceManager
   {
      IRootEntityMetadata _metadata;
      ServerEntityManager sem;
      public DataSet GetData(IRootEntityMetadata metadata, DataSet dsParameters, bool Wrapped, Guid SessionID)
      {
         // The entity manager is built from the call's metadata and kept while calls name the
         // same entity, so CloseSession reaches the one that served the session.
         ServerEntityManager sem;
         lock (this)
         {
            // The null test comes first so _metadata is never read before the first call sets it.
            if (this.sem == null || _metadata.Name != metadata.Name)
            {
               _metadata = metadata;
               this.sem = new ServerEntityManager(_metadata);
            }
            // Copied to a local while the lock is held, so the rest of the call keeps using this
            // manager even if another call replaces the field.
            sem = this.sem;
         }
         if (Util.HasBODefined(metadata, new List<string>())) //business classes defined for the entity
         {
            EntityBaseParam param = new EntityBaseParam();
            param.metadata = metadata;
            // Only the first row of the first parameter table is used as the entity parameters.
            param.SetData(dsParameters.Tables[0].Rows[0]);
            IEntityBase eb;

            if (Wrapped)
               eb = sem.GetEntities(param);
            else
               eb = sem.GetEntity(param);

            // A lookup that finds nothing returns null instead of a dataset.
            if (eb == null)
               return null;
            return ((EntityBase)eb).GetDataSet();
         }
         else
            return sem.PersistenceManager.GetData(metadata, dsParameters, Wrapped, SessionID);
      }

      public Exception SaveData(IRootEntityMetadata metadata, DataSet dsData, out DataSet dsOut, bool wrapped)
      {
         ServerEntityManager sem = new ServerEntityManager(metadata);
         if (!Util.HasBODefined(metadata, new List<string>()))
            return sem.PersistenceManager.SaveData(metadata, dsData, out dsOut, wrapped);
         EntityBase rootEntity;
         if (wrapped)
            rootEntity = sem.CreateEntityCollection(dsData);
         else
            rootEntity = sem.CreateRootEntity(dsData.Tables[metadata.MainDataTable]);
         rootEntity._changed = true;
         try
         {
            rootEntity.Save();
         }
         catch (Exception exception)
         {
            // On failure the exception is returned, not thrown, and dsOut is the unchanged input
            // dataset.
            dsOut = dsData;
            return exception;
         }
         dsOut = rootEntity.GetDataSet();
         return null;
      }

      public void CloseSession(Guid SessionID)
      {
         // No GetData has run yet, so there is no session to close.
         if (sem == null)
            return;
         sem.PersistenceManager.CloseSession(SessionID);
         return;
      }
   }
}
