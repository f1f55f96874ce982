using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Infoworld.Configuration;

namespace cyteTra.MiddleTier
{
    internal static class Util
    {
        /// <summary>
        /// Readies an entity DataSet for new rows: autoincrement columns count down from -1, so a
        /// new row's key never meets a key read from the database. Without extendedProperties the
        /// extended properties of the DataSet, its tables and columns are left out.
        /// </summary>
        internal static void PrepareDataSet(DataSet ds, bool extendedProperties)
        {
            if (!extendedProperties)
                ds.ExtendedProperties.Clear();
            foreach (DataTable dt in ds.Tables)
            {
                if (!extendedProperties)
                    dt.ExtendedProperties.Clear();
                foreach (DataColumn dc in dt.Columns)
                {
                    if (!extendedProperties)
                        dc.ExtendedProperties.Clear();
                    if (dc.AutoIncrement)
                    {
                        dc.AutoIncrementStep = -1;
                        dc.AutoIncrementSeed = -1;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the values of the saved DataSet back into the rows the entities hold. The saved
        /// DataSet is a copy of the target, so its rows stand in the same order once deleted rows
        /// are passed over. After a failed save (onError) the row errors are copied as well.
        /// </summary>
        internal static void MergeDatasets(DataSet target, DataSet source, bool onError)
        {
            bool enforceConstraints = target.EnforceConstraints;
            target.EnforceConstraints = false;
            try
            {
                foreach (DataTable targetTable in target.Tables)
                {
                    DataTable sourceTable = source.Tables[targetTable.TableName];
                    if (sourceTable == null)
                        continue;
                    List<DataRow> targetRows = LiveRows(targetTable);
                    List<DataRow> sourceRows = LiveRows(sourceTable);
                    for (int i = 0; i < targetRows.Count && i < sourceRows.Count; i++)
                        MergeRow(targetRows[i], sourceRows[i], onError);
                }
            }
            finally
            {
                target.EnforceConstraints = enforceConstraints;
            }
        }

        private static List<DataRow> LiveRows(DataTable dt)
        {
            List<DataRow> rows = new List<DataRow>();
            foreach (DataRow dr in dt.Rows)
                if (dr.RowState != DataRowState.Deleted)
                    rows.Add(dr);
            return rows;
        }

        private static void MergeRow(DataRow target, DataRow source, bool onError)
        {
            foreach (DataColumn dc in target.Table.Columns)
            {
                if (!source.Table.Columns.Contains(dc.ColumnName) || dc.Expression != "")
                    continue;
                object value = source[dc.ColumnName];
                if (target[dc].Equals(value))
                    continue;
                // A read-only column, such as an identity, is unlocked just for the copy.
                bool readOnly = dc.ReadOnly;
                dc.ReadOnly = false;
                target[dc] = value;
                dc.ReadOnly = readOnly;
            }
            if (onError)
            {
                target.RowError = source.RowError;
                foreach (DataColumn dc in source.GetColumnsInError())
                    target.SetColumnError(dc.ColumnName, source.GetColumnError(dc));
            }
        }

        /// <summary>
        /// True when the entity, or an entity it holds through its relations, has a business class.
        /// visited names the entities already looked at.
        /// </summary>
        internal static bool HasBODefined(IRootEntityMetadata metadata, List<string> visited)
        {
            return HasBODefined((IEntityMetadata)metadata, visited);
        }

        private static bool HasBODefined(IEntityMetadata metadata, List<string> visited)
        {
            if (visited.Contains(metadata.FullPath))
                return false;
            visited.Add(metadata.FullPath);
            IContainedEntityMetadata contained = metadata as IContainedEntityMetadata;
            if (contained != null && contained.BOType != null)
                return true;
            if (metadata.Relations == null)
                return false;
            foreach (IRelationMetadata relation in metadata.Relations)
                if (HasBODefined(relation.Child, visited))
                    return true;
            return false;
        }

        /// <summary>
        /// A new connection to the database that the Connection setting of that number names,
        /// e.g. Connection1.
        /// </summary>
        internal static IDbConnection GetConnection(int connectionRef)
        {
            return new SqlConnection(ConfigurationManager.ServiceAppSettings["Connection" + connectionRef]);
        }
    }
}
