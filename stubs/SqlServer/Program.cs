// A plain stand-in for Microsoft SQL Server for this project's tests and runs. It speaks only the
// TDS requests that the project's System.Data.SqlClient (under Mono) sends, and runs them on SQLite
// through Mono.Data.Sqlite. This file: settings, database set-up and the listener.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            string port = ConfigurationManager.AppSettings["Port"] ?? "14330";
            string database = ConfigurationManager.AppSettings["Database"] ?? "sqlserver.db";
            string schema = ConfigurationManager.AppSettings["Schema"] ?? "";
            foreach (string arg in args)
            {
                int equals = arg.IndexOf('=');
                string key = equals < 0 ? arg : arg.Substring(0, equals).ToLowerInvariant();
                string value = equals < 0 ? "" : arg.Substring(equals + 1);
                if (key == "port") port = value;
                else if (key == "database") database = value;
                else if (key == "schema") schema = value;
                else
                {
                    Console.Error.WriteLine("usage: SqlServerStandIn.exe [Port=N] [Database=FILE] [Schema=FILE]");
                    return 2;
                }
            }

            database = Path.GetFullPath(database);
            string connectionString = "Data Source=" + database;
            bool isNew = !File.Exists(database);
            using (SqliteConnection connection = Open(connectionString))
            {
                Execute(connection, "PRAGMA journal_mode=WAL");
                if (isNew && schema != "")
                {
                    try
                    {
                        Execute(connection, File.ReadAllText(schema));
                    }
                    catch (Exception e)
                    {
                        connection.Dispose();
                        File.Delete(database);
                        Console.Error.WriteLine("schema " + schema + " failed: " + e.Message);
                        return 1;
                    }
                }
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(port));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread thread = new Thread(() => new Session(client, connectionString).Run());
                thread.IsBackground = true;
                thread.Start();
            }
        }

        internal static SqliteConnection Open(string connectionString)
        {
            SqliteConnection connection = new SqliteConnection(connectionString);
            connection.Open();
            // busy_timeout makes a session wait at most five seconds for another connection's lock
            // and then fail, whereas SQL Server by default waits for locks without limit.
            Execute(connection, "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000");
            return connection;
        }

        internal static void Execute(SqliteConnection connection, string sql)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }
    }
}
