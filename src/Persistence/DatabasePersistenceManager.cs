/*
 * Concrete persistence manager that reads an entity's tables through the AdapterRepository's
 * select adapter and saves through PersistenceSaver. When the caller's UTC offset, carried in
 * CallContext as ContextData, differs from the server's, DateTime parameters are shifted by the
 * difference before the read and the results are shifted back after it. A non-empty session id
 * keeps one connection open across calls in a static table until CloseSession. Guid.Empty uses a
 * connection opened and closed within the call. Save errors come back as return values, not
 * throws.
 */
using System;
using System.Collections;
using cyteTra.Common;
using System.Data;
using System.Data.SqlClient;
using cyteTra.DataDef;
using cyteTra.AdapterRepository;
using System.Security.Permissions;
using cyteTra.MiddleTier;
using System.Collections.Generic;
using MinoTia.Security.Authorization.ContextWriter;
using System.Runtime.Remoting.Messaging;

namespace cyteTra.Persistence
{
   public class DatabasePersistenceManager : AbstractPersistenceManager
   {
      protected override DataSet OnGetData(IRootEntityMetadata metadata, DataSet dsParameters, bool Wrapped, Guid sessionID)
      {
         // The Wrapped flag plays no part in reading here.
         return InternalGetData(metadata, dsParameters,sessionID);
      }

      protected override Exception OnSaveData(IRootEntityMetadata metadata, DataSet dsData, out DataSet dsOut, bool wrapped)
      {
         return InternalSaveData(metadata, dsData, out dsOut);
      }

      protected override void OnCloseSession(Guid sessionID)
      {
         // An unknown session id is ignored.
         if (!htConnections.ContainsKey(sessionID))
            return;
         SqlConnection connection = (SqlConnection)htConnections[sessionID];
         if (connection.State == ConnectionState.Open)
            connection.Close();
         htConnections.Remove(sessionID);
      }
      internal Exception InternalSaveData(IRootEntityMetadata metadata, DataSet dsData, out DataSet dsOut)
      {
         return Save(dsData, out dsOut, metadata);
      }

      internal DataSet InternalGetData(IRootEntityMetadata metadata, DataSet dsParameters, Guid sessionID)
      {
         object[] att = this.GetType().GetCustomAttributes(typeof(LoggedAttribute), true);

         // tpData was set by the base class's Init before this hook ran; true allows a non-public
         // constructor.
         DataSet result = (DataSet)Activator.CreateInstance(tpData, true);
         ContextData contextData = CallContext.GetData("ContextData") as ContextData;
         TimeSpan timespan = System.TimeZone.CurrentTimeZone.GetUtcOffset(System.DateTime.Now);
         // E.g. a client offset of +5:30 against a server offset of +1:00 shifts each parameter by
         // +4 hours and +30 minutes; the results below get -4 hours and -30 minutes.
         if (contextData != null && (timespan.Hours != contextData.timespan.Hours || timespan.Minutes != contextData.timespan.Minutes))
         {
            foreach (DataTable parameterTable in dsParameters.Tables)
            {
               foreach (DataRow row in parameterTable.Rows)
               {
                  for (int i = 0; i < row.ItemArray.Length; i++)
                  {
                     // The type test skips DBNull values; read-only columns are unlocked for the
                     // write and relocked afterwards, because writing to a read-only column
                     // throws.
                     if (row[i] is DateTime && row[i] != null)
                     {
                        bool isNotWritable = row.Table.Columns[i].ReadOnly;
                        if (isNotWritable)
                           row.Table.Columns[i].ReadOnly = false;
                        row[i] = ((DateTime)row[i]).AddHours(contextData.timespan.Hours - timespan.Hours);
                        row[i] = ((DateTime)row[i]).AddMinutes(contextData.timespan.Minutes - timespan.Minutes);
                        row.Table.Columns[i].ReadOnly = isNotWritable;
                     }
                  }
               }
            }
         }
         FillData(dsParameters, result, metadata, sessionID);
         if (contextData != null && (timespan.Hours != contextData.timespan.Hours || timespan.Minutes != contextData.timespan.Minutes))
         {
            foreach (DataTable table in result.Tables)
            {
               foreach (DataRow row in table.Rows)
               {
                  for (int i = 0; i < row.ItemArray.Length; i++)
                  {
                     if (row[i] is DateTime && row[i] != null)
                     {
                        bool isNotWritable = row.Table.Columns[i].ReadOnly;
                        if (isNotWritable)
                           row.Table.Columns[i].ReadOnly = false;
                        row[i] = ((DateTime)row[i]).AddHours(timespan.Hours - contextData.timespan.Hours);
                        row[i] = ((DateTime)row[i]).AddMinutes(timespan.Minutes - contextData.timespan.Minutes);
                        row.Table.Columns[i].ReadOnly = isNotWritable;
                     }
                  }
               }
            }
            // Accepting the shifted values keeps the rows Unchanged, so the shift is not later
            // sent back as an edit.
            result.AcceptChanges();
         }
         return result;
      }
      /// <summary>
      /// Static, so all instances share the sessions, and synchronized, since they serve calls at
      /// the same time. Each session id holds one connection.
      /// </summary>
      private static Hashtable htConnections = Hashtable.Synchronized(new Hashtable());

      /// <summary>
      /// dsOut is always the same dataset object passed in, whether or not the save fails.
      /// </summary>
      internal Exception Save(DataSet dsData, out DataSet dsOut, IRootEntityMetadata metadata)
      {
         Exception exception = null;
         dsOut = dsData;
         try
         {
            PersistenceSaver ps = new PersistenceSaver(dsData, metadata);
            exception = ps.Save();
         }
         catch (Exception e)
         {
            exception = e;
         }
         return exception;
      }

      private void FillData(DataSet dsParameters, DataSet dsData, IRootEntityMetadata metadata, Guid sessionID)
      {

         string dataSetName = dsData.ToString();
         // Only the first table's adapter is used; its select fills all tables, with result sets
         // named Table, Table1, Table2 and so on mapped in order to the table names.
         string[] tableNames = AdapterRepository.Util.GetTableNames(dataSetName);
         SqlDataAdapter da = AdapterRepository.Util.GetDataAdapter(dataSetName, tableNames[0]);
         string selectSql = da.SelectCommand.CommandText;
         // An empty select leaves the new dataset empty.
         if (selectSql.Trim() == string.Empty )//when protectionlayer don't pass save directive, don't load. 
            return;

         // A connection that is not the session's is closed in the finally below, also when opening
         // it, writing its context or binding the parameters fails.
         try
         {
         if (sessionID != Guid.Empty)
         {
            // The first call for a session registers this adapter's connection, opens it and
            // writes its context; later calls reuse the stored connection instead.
            if (!htConnections.ContainsKey(sessionID))
            {
               htConnections.Add(sessionID, da.SelectCommand.Connection);
               da.SelectCommand.Connection.Open();
               if (ConfigHelper.UseSecurityContext)
                  ContextWriter.WriteContext(da.SelectCommand.Connection);
            }
            else
               da.SelectCommand.Connection = (SqlConnection)htConnections[sessionID];
            // A stored session connection found closed is reopened.
            if (da.SelectCommand.Connection.State == System.Data.ConnectionState.Closed)
               da.SelectCommand.Connection.Open();
         }
         else
         {
            da.SelectCommand.Connection.Open(); //note: Connection.Open is here, because EntityBase use both CO and BO class, BO requires opened connection.
            if (ConfigHelper.UseSecurityContext)
               ContextWriter.WriteContext(da.SelectCommand.Connection);
         }

         if (da.SelectCommand.Parameters.Count > 0)
         {
            // Parameters are bound by position: command parameter i takes column i of the first
            // parameter row.
            DataRow drParameter = dsParameters.Tables[0].Rows[0];
            for (int i = 0; i < da.SelectCommand.Parameters.Count; i++)
               da.SelectCommand.Parameters[i].Value = drParameter[i];
         }
         for (int i = 0; i < tableNames.Length; i++)
            da.TableMappings.Add("Table" + (i == 0 ? "" : i.ToString()), tableNames[i]);

            da.Fill(dsData);
         }
         finally
         {
            // Session connections stay open for later calls until CloseSession closes them.
            if (sessionID == Guid.Empty)
               da.SelectCommand.Connection.Close();
         }
      }
   }
}
