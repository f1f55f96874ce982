/*
 * Writes the changes in a DataSet to SQL Server through data adapters taken from the
 * AdapterRepository. Save suspends EnforceConstraints for the write and returns any exception
 * instead of throwing it. Tables are ordered by the metadata's DataSetSaveOrder or by a computed
 * parent-before-child order. Deletes then run in reverse order, child tables first, and inserts
 * and updates run in forward order, parent tables first. Adapters whose commands share a
 * connection string are given one SqlConnection instance. When the security context is on, each
 * such connection is opened and has its context written before the writes, then closed afterwards.
 * With BulkErrorReporting, rows are sent one at a time and every SqlException's errors are
 * gathered into one BulkErrorSqlException raised after all tables are done.
 */
using System;
using System.Data;
using System.Collections;
using cyteTra.Common;
using cyteTra.DataDef;
using System.Data.SqlClient;
using cyteTra.AdapterRepository;
using System.Transactions;
using MinoTia.Security.Authorization.ContextWriter;

namespace cyteTra.MiddleTier
{
   internal class PersistenceSaver
   {
      private DataSet _dsData;
      private IRootEntityMetadata _metadata;

      public PersistenceSaver(DataSet dsData, 
         IRootEntityMetadata metadata)
      {
         _dsData = dsData;
         _metadata = metadata;
      }

      public Exception Save()
      {
         Exception exception = null;
         // The original setting is kept so constraints are turned back on only if they were on
         // before.
         bool origEnforceConstraints = _dsData.EnforceConstraints;
         try
         {
            if (origEnforceConstraints)
               _dsData.EnforceConstraints = false;
            RawSave();
         }
         catch (Exception e)
         {
            exception = e;
         }
         finally
         {
            if (origEnforceConstraints)
               _dsData.EnforceConstraints = true;
         }
         // Null means the whole save succeeded.
         return exception;
      }

      private void RawSave()
      { 
         string[] tableNames;
         // An explicit order from the metadata takes priority over the one derived from the
         // dataset's relations.
         if (_metadata.DataSetSaveOrder != null)
            tableNames = _metadata.DataSetSaveOrder;
         else
            tableNames = TableNamesByPrecedence();
         CRUDOrderSave(tableNames);
      }

      /// <summary>
      /// For each of the delete, insert and update commands, the first connection seen for a
      /// connection string is registered, and any later command with the same string is pointed at
      /// that instance. E.g. two tables whose commands both use string A end up on a single
      /// SqlConnection, which InitializeContext then opens once. The select command is not touched.
      /// </summary>
      private void UseSameConnection(SqlDataAdapter adapter, Hashtable connections)
      {
         if (adapter == null)
            return;
         if (adapter.DeleteCommand != null)
         {
            if (connections[adapter.DeleteCommand.Connection.ConnectionString] != null)
               adapter.DeleteCommand.Connection = (SqlConnection)connections[adapter.DeleteCommand.Connection.ConnectionString];
            else
               connections.Add(adapter.DeleteCommand.Connection.ConnectionString, adapter.DeleteCommand.Connection);
         }
         if (adapter.InsertCommand != null)
         {
            if (connections[adapter.InsertCommand.Connection.ConnectionString] != null)
               adapter.InsertCommand.Connection = (SqlConnection)connections[adapter.InsertCommand.Connection.ConnectionString];
            else
               connections.Add(adapter.InsertCommand.Connection.ConnectionString, adapter.InsertCommand.Connection);
         }
         if (adapter.UpdateCommand != null)
         {
            if (connections[adapter.UpdateCommand.Connection.ConnectionString] != null)
               adapter.UpdateCommand.Connection = (SqlConnection)connections[adapter.UpdateCommand.Connection.ConnectionString];
            else
               connections.Add(adapter.UpdateCommand.Connection.ConnectionString, adapter.UpdateCommand.Connection);
         }
      }

      /// <summary>
      /// Runs only when the security context is on; otherwise the connections stay closed and each
      /// adapter opens and closes its own connection during Update.
      /// </summary>
      private void InitializeContext(Hashtable connections)
      {
         if (!cyteTra.Common.ConfigHelper.UseSecurityContext)
            return;
         IEnumerator it = connections.Values.GetEnumerator();
         while (it.MoveNext())
         {
            SqlConnection connection = (SqlConnection)it.Current;
            connection.Open();
            ContextWriter.WriteContext(connection);
         }
      }

      /// <summary>
      /// Each close is attempted separately and its errors are swallowed, so one failing connection
      /// neither stops the others from closing nor replaces the save's own outcome.
      /// </summary>
      private void ClearContext(Hashtable connections)
      {
         if (!cyteTra.Common.ConfigHelper.UseSecurityContext)
            return;
         IEnumerator it = connections.Values.GetEnumerator();
         while (it.MoveNext())
         {
            SqlConnection connection = (SqlConnection)it.Current;
            try
            {
               if (connection.State == ConnectionState.Open)
                  connection.Close();
            }
            catch
            {
               // ignored
            }
         }
      }

      private void CRUDOrderSave(string[] tableNames)
      {
         Hashtable adapters = new Hashtable();
         SqlDataAdapter adapter = null;
         // The dataset's text form is the key used to look up its adapters.
         string dataSetName = _dsData.ToString();
         Hashtable connectionList = new Hashtable();

         BulkErrorSqlException be = null;

         int i;
         for (i = 0; i < tableNames.Length; i++)
         {
            adapters[tableNames[i]] = AdapterRepository.AdapterRepository.Instance().GetDataAdapter(dataSetName, tableNames[i]);
            // Must run for every table before any write, so all commands already point at the
            // shared connections when they are opened.
            UseSameConnection((SqlDataAdapter)adapters[tableNames[i]], connectionList);
         }

         // The contexts are cleared and the shared connections closed also when a save fails.
         try
         {
         InitializeContext(connectionList);

         // Walking the order backwards deletes child rows before the parent rows they refer to.
         for (i = tableNames.Length - 1; i >= 0; i--)
         {
            adapter = (SqlDataAdapter)adapters[tableNames[i]];
            DataRow[] rows = _dsData.Tables[tableNames[i]].Select(null, null, DataViewRowState.Deleted);
            if (rows != null && 
               rows.Length > 0)
            {
               // Row by row, a failing row does not stop the rest; its errors are added to one
               // collected exception.
               if (_metadata.BulkErrorReporting)
               {
                  for (int j=0; j<rows.Length; j++)
                  {
                     try
                     {
                        adapter.Update(new DataRow[] {rows[j]});
                     }
                     catch (SqlException e)
                     {
                        if (be == null)
                           be = new BulkErrorSqlException();
                        be.CopyFrom(e.Errors);
                     }
                  }
               }
               else
                  adapter.Update(rows);
            }
         }

         // Forward order inserts and updates parent rows before the child rows that refer to them.
         for (i = 0; i < tableNames.Length; i++)
         {
            adapter = (SqlDataAdapter)adapters[tableNames[i]];
            //why use select than GetChanges
            //because the parent row put after child row some times, (for addrow() and commit())  
            DataRow[] rows = _dsData.Tables[tableNames[i]].Select(null, null, DataViewRowState.Added | DataViewRowState.ModifiedCurrent);
            if (rows != null && rows.Length > 0)
            {
               // Pending edits on each row are ended before the adapter sends it.
               foreach (DataRow row in rows)
                  row.EndEdit();
               if (_metadata.BulkErrorReporting)
               {
                  for (int j = 0; j < rows.Length; j++)
                  {
                     try
                     {
                        adapter.Update(new DataRow[]{rows[j]});
                     }
                     catch (SqlException e)
                     {
                        if (be == null)
                           be = new BulkErrorSqlException();
                        be.CopyFrom(e.Errors);
                     }
                  }
               }
               else
                  adapter.Update(rows);
            }
         }
         }
         finally
         {
            ClearContext(connectionList);
         }

         // Raised only after the contexts are cleared, so all rows were attempted first and Save
         // returns this exception.
         if (be != null)
            throw be;

         adapters.Clear();
      }

      /// <summary>
      /// Builds the save order in passes: each GetParents call returns the tables not below any
      /// remaining table and keeps the rest for the next pass. Relations from a table to itself are
      /// ignored. E.g. for A as parent of B and B as parent of C, the passes return A, then B, then
      /// C. The loop stops when no tables are left or a pass returns none.
      /// </summary>
      private string[] TableNamesByPrecedence()
      {
         string[] tableNames = new string[_dsData.Tables.Count];

         //put table name in hash table and set them to true, when they are in relations properties they will be set to false
         Hashtable hash = new Hashtable();
         int i;
         for(i = 0; i < _dsData.Tables.Count; i ++)
         {
            tableNames[i] = _dsData.Tables[i].TableName;
            hash[_dsData.Tables[i].TableName] = true;
         }

         // get all table relations
         DataRelationCollection rels = _dsData.Relations;

         int t = 0;
         string[] pts;
         do
         {
            pts = GetParents(ref hash, rels);
            pts.CopyTo(tableNames, t);
            t += pts.Length;
         }while(hash.Count != 0 && pts.Length != 0);

         return tableNames;
      }

      /// <summary>
      /// Tables that are the child of a remaining table are marked false and counted in i. If every
      /// remaining table is such a child, as in A and B related to each other, all of them are
      /// returned together in hash order and the table is emptied. Otherwise the unmarked tables
      /// are returned, and the marked ones go into a new table, reset to true for the next pass.
      /// </summary>
      private string[] GetParents(ref Hashtable hash, DataRelationCollection rels)
      {
         int i = 0;
         //first the hash table still contain table without parent table 
         //Then the hash table still contain two kinds of tables: with parent table and without parent table.
         //The result of this method are: 1.a string arrays with table name synchonized between hash and string 2. hash table still contains table with parent table
         string[] ss = null;
         foreach (DataRelation dr in rels)
         {
            if (dr.ChildTable.TableName != dr.ParentTable.TableName && 
                hash.ContainsKey(dr.ParentTable.TableName))
            {
               if (!false.Equals(hash[dr.ChildTable.TableName]))
                  i++;
               hash[dr.ChildTable.TableName] = false;
            }
         }

         // if there are all table without parent table then 
         // tables_By_Level equals with hash table(changed to false)
         Hashtable newHash = new Hashtable();
         int j = 0;
         if (hash.Count == i)
         {
            ss = new string[i];
            foreach(Object obj in hash.Keys)
            {
               ss[j] = obj.ToString();
               j ++;
            }

            hash = newHash; //clear hash and end foreach loop
            return ss;
         }

         // The size is the number of remaining tables that no remaining table is a parent of.
         ss = new string[hash.Count - i];
         foreach (DictionaryEntry de in hash)
         {
            string key = de.Key.ToString();
            bool b = (bool)hash[key];
            if (!b && 
               hash.ContainsKey(key))
               newHash.Add(key, true);  //still contains parent table and has children in this run
            else // no parent table or no children
            {
               ss[j] = key;
               j ++;
            }
         }

         // Passed back through ref, so the caller's next pass sees only the tables still waiting.
         hash = newHash;

         return ss;
      }
   }
}
