/*
 * Template base for persistence managers: the public GetData and SaveData store the metadata
 * passed in, derive the parameter and data DTO types from it through Init, then hand off to
 * abstract hooks that a subclass implements. Because _metadata, tpParams and tpData are instance
 * fields overwritten on every call, they always describe the most recent call, and subclasses may
 * read them inside their hooks. CloseSession forwards straight to its hook.
 */
using System;
using System.Data;
using cyteTra.Common;

namespace cyteTra.MiddleTier
{
   public abstract class AbstractPersistenceManager : MarshalByRefObject, IPersistenceManager
   {
      protected System.Type tpParams;
      protected System.Type tpData;
      protected bool CheckModifyRightOnNew;
      protected bool _logged;
      internal IRootEntityMetadata _metadata;

      private void Init()
      {
         // Init must run after _metadata is assigned, since both types are read from it.
         tpParams = _metadata.Parameter.DTO;
         tpData = _metadata.DTO;
      }

      public DataSet GetData(IRootEntityMetadata metadata, DataSet dsParameters, bool Wrapped, Guid sessionID)
      {
         _metadata = metadata;
         Init();
         return OnGetData(_metadata, dsParameters, Wrapped,sessionID);
      }

      public Exception SaveData(IRootEntityMetadata metadata, DataSet dsData, out DataSet dsOut, bool wrapped)
      {
         _metadata = metadata;
         Init();
         // On a local server the save works on DataSet.Copy, so changes made while saving land on
         // the copy and not on the caller's dataset object.
         DataSet saveData = cyteTra.Common.ConfigHelper.IsLocalServer ? dsData.Copy() : dsData;
         return OnSaveData(_metadata, saveData, out dsOut, wrapped);
      }

      public void CloseSession(Guid SessionID)
      {
         OnCloseSession(SessionID);
      }

      protected abstract void OnCloseSession(Guid SessionID);

      protected abstract DataSet OnGetData(IRootEntityMetadata metadata, DataSet dsParameters, bool Wrapped, Guid sessionID);
      protected abstract Exception OnSaveData(IRootEntityMetadata metadata, DataSet dsData, out DataSet dsOut, bool wrapped);
   }
}
