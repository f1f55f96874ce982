using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Infoworld.Configuration;

namespace cyteTra.AdapterRepository
{
    /// <summary>
    /// The SqlDataAdapters of the entity DataSets, read from the data file that the
    /// AdapterRepository setting names, relative to the program's folder. Per DataSet type name and table it holds the select, insert,
    /// update and delete SQL, and per DataSet the number of its Connection setting:
    /// <code>
    /// &lt;adapters&gt;
    ///   &lt;dataSet name="Shop.OrderDS" connection="1"&gt;
    ///     &lt;table name="Orders"&gt;&lt;select&gt;...&lt;/select&gt;&lt;insert&gt;...&lt;/insert&gt;...&lt;/table&gt;
    /// </code>
    /// A parameter @Name takes the row's Name column, @Original_Name its original value; the select's
    /// parameters are bound by position.
    /// </summary>
    public class AdapterRepository
    {
        private static AdapterRepository _instance;
        private static readonly object _sync = new object();
        private XmlDocument _document = new XmlDocument();

        private AdapterRepository()
        {
            _document.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.ServiceAppSettings["AdapterRepository"]));
        }

        public static AdapterRepository Instance()
        {
            lock (_sync)
            {
                if (_instance == null)
                    _instance = new AdapterRepository();
                return _instance;
            }
        }

        private XmlElement DataSetElement(string dataSetName)
        {
            foreach (XmlElement element in _document.DocumentElement.SelectNodes("dataSet"))
                if (element.GetAttribute("name") == dataSetName)
                    return element;
            throw new Exception("No adapters for the DataSet " + dataSetName);
        }

        /// <summary>
        /// The DataSet's table names in the order the data file gives them.
        /// </summary>
        public string[] GetTableNames(string dataSetName)
        {
            List<string> names = new List<string>();
            foreach (XmlElement table in DataSetElement(dataSetName).SelectNodes("table"))
                names.Add(table.GetAttribute("name"));
            return names.ToArray();
        }

        /// <summary>
        /// A new adapter for the table, its commands sharing one new connection.
        /// </summary>
        public SqlDataAdapter GetDataAdapter(string dataSetName, string tableName)
        {
            XmlElement dataSet = DataSetElement(dataSetName);
            XmlElement table = null;
            foreach (XmlElement element in dataSet.SelectNodes("table"))
                if (element.GetAttribute("name") == tableName)
                    table = element;
            if (table == null)
                throw new Exception("No adapter for the table " + tableName + " of the DataSet " + dataSetName);
            SqlConnection connection = (SqlConnection)cyteTra.MiddleTier.Util.GetConnection(int.Parse(dataSet.GetAttribute("connection")));
            SqlDataAdapter adapter = new SqlDataAdapter();
            adapter.SelectCommand = Command(table, "select", connection);
            adapter.InsertCommand = Command(table, "insert", connection);
            adapter.UpdateCommand = Command(table, "update", connection);
            adapter.DeleteCommand = Command(table, "delete", connection);
            return adapter;
        }

        private static SqlCommand Command(XmlElement table, string name, SqlConnection connection)
        {
            XmlNode node = table.SelectSingleNode(name);
            SqlCommand command = new SqlCommand(node == null ? "" : node.InnerText.Trim(), connection);
            foreach (Match match in Regex.Matches(command.CommandText, @"@(\w+)"))
            {
                string parameterName = match.Value;
                if (command.Parameters.Contains(parameterName))
                    continue;
                SqlParameter parameter = command.Parameters.Add(new SqlParameter(parameterName, null));
                string column = match.Groups[1].Value;
                if (column.StartsWith("Original_"))
                {
                    parameter.SourceColumn = column.Substring("Original_".Length);
                    parameter.SourceVersion = DataRowVersion.Original;
                }
                else
                    parameter.SourceColumn = column;
            }
            return command;
        }
    }

    public static class Util
    {
        public static string[] GetTableNames(string dataSetName)
        {
            return AdapterRepository.Instance().GetTableNames(dataSetName);
        }

        public static SqlDataAdapter GetDataAdapter(string dataSetName, string tableName)
        {
            return AdapterRepository.Instance().GetDataAdapter(dataSetName, tableName);
        }
    }
}
