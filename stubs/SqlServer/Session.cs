// A plain stand-in for Microsoft SQL Server for this project's tests and runs. It speaks only the
// TDS requests that the project's System.Data.SqlClient (under Mono) sends, and runs them on SQLite.
// This file: one client connection (its own thread and SQLite connection) and running its SQL.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    sealed class Session
    {
        const int SqlBatch = 1, Rpc = 3, Attention = 6, TransactionManager = 14, Login7 = 16, PreLogin = 18;
        const int ResetConnection = 0x08, ResetConnectionSkipTransaction = 0x10;
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        static readonly Regex LeadingComments = new Regex(@"^(\s+|--[^\n]*|/\*.*?\*/)+", Options);
        static readonly Regex SetOption = new Regex(@"^SET\s+(\w+)\s*(.*)$", Options);
        static readonly Regex BeginTransaction = new Regex(@"^BEGIN\s+TRAN(SACTION)?\b", Options);
        static readonly Regex CommitTransaction = new Regex(@"^COMMIT(\s+(TRAN|TRANSACTION|WORK)\b.*)?$", Options);
        static readonly Regex RollbackTransaction = new Regex(@"^ROLLBACK(\s+(TRAN|TRANSACTION|WORK)\b.*)?$", Options);
        static readonly Regex Identity = new Regex(@"SCOPE_IDENTITY\s*\(\s*\)|@@IDENTITY\b", Options);
        static readonly Regex GetDate = new Regex(@"GETDATE\s*\(\s*\)", Options);
        static readonly Regex DecimalSize = new Regex(@"\(\s*\d+\s*,\s*(\d+)\s*\)");
        static readonly string[] DateFormats = { "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFF" };
        static long lastTransactionId;

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly string connectionString;
        readonly TdsWriter output = new TdsWriter();
        SqliteConnection database;
        int packetSize = 4096, negotiatedPacketSize = 4096;
        bool noCount;
        byte[] contextInfo;
        long transactionId;

        public Session(TcpClient client, string connectionString)
        {
            this.client = client;
            this.connectionString = connectionString;
            client.NoDelay = true;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                int type, status;
                byte[] message;
                while ((message = ReadMessage(out type, out status)) != null)
                {
                    if ((status & (ResetConnection | ResetConnectionSkipTransaction)) != 0) Reset((status & ResetConnection) != 0);
                    output.Clear();
                    try
                    {
                        Handle(type, message);
                    }
                    catch (Exception e)
                    {
                        if (e is IOException) throw;
                        output.Clear();
                        output.ErrorToken(ErrorNumber(e.Message), LastLine(e.Message));
                        output.DoneToken(TdsWriter.Done, TdsWriter.Error, 0, 0);
                    }
                    Send(output.ToArray());
                    packetSize = negotiatedPacketSize;
                }
            }
            catch (IOException)
            {
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
            finally
            {
                if (database != null) database.Dispose();
                client.Close();
            }
        }

        void Handle(int type, byte[] message)
        {
            TdsReader reader = new TdsReader(message, 0);
            switch (type)
            {
                case PreLogin:
                    output.PreLoginResponse();
                    break;
                case Login7:
                    Login(reader);
                    break;
                case SqlBatch:
                    reader.SkipAllHeaders();
                    Execute(reader.Rest(), new List<KeyValuePair<string, object>>(), false, false);
                    break;
                case Rpc:
                    reader.SkipAllHeaders();
                    ExecuteProcedures(reader);
                    break;
                case TransactionManager:
                    reader.SkipAllHeaders();
                    ManageTransaction(reader);
                    break;
                case Attention:
                    // Nothing is cancelled: requests run one at a time, so the previous one has
                    // already finished, whereas SQL Server stops a request that is still running.
                    output.DoneToken(TdsWriter.Done, TdsWriter.Attention, 0, 0);
                    break;
                default:
                    throw new NotSupportedException("TDS packet type " + type + " is not supported by the stand-in");
            }
        }

        void Login(TdsReader reader)
        {
            // LOGIN7: user and password are not checked; only the database name and packet size are used.
            string name = reader.UnicodeAt(reader.UShortAt(68), reader.UShortAt(70));
            negotiatedPacketSize = Math.Max(512, Math.Min(32767, reader.IntAt(8)));
            database = Program.Open(connectionString);
            // The database name is only echoed back: every name uses the same SQLite file, and an
            // unknown name does not fail as it would in SQL Server.
            output.EnvChange(1, name == "" ? "master" : name, "master");
            output.EnvChange(7, TdsWriter.Collation, new byte[0]);
            output.LoginAck();
            output.EnvChange(4, negotiatedPacketSize.ToString(CultureInfo.InvariantCulture), "4096");
            output.DoneToken(TdsWriter.Done, 0, 0, 0);
        }

        /// <summary>
        /// Clears only SET NOCOUNT, CONTEXT_INFO and, when the reset may end it, the open
        /// transaction; SQL Server's connection reset also drops temporary tables and restores all
        /// other session settings.
        /// </summary>
        void Reset(bool rollback)
        {
            noCount = false;
            contextInfo = null;
            if (rollback && transactionId != 0)
            {
                transactionId = 0;
                try { Program.Execute(database, "ROLLBACK"); } catch (SqliteException) { }
            }
        }

        void ExecuteProcedures(TdsReader reader)
        {
            while (!reader.AtEnd)
            {
                int nameLength = reader.UShort();
                string name = nameLength == 0xFFFF ? "#" + reader.UShort() : reader.Unicode(nameLength);
                reader.UShort(); // option flags
                List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
                while (!reader.AtEnd && reader.Peek() != 0x80 && reader.Peek() != 0xFF)
                {
                    string parameterName = reader.BVarChar();
                    reader.Byte(); // status flags
                    parameters.Add(new KeyValuePair<string, object>(parameterName, reader.ParameterValue()));
                }
                if (!reader.AtEnd) reader.Byte(); // batch separator
                // Only sp_executesql, by name or by procedure ID 10, is run; every other
                // procedure, sp_prepare and sp_execute included, fails with error 2812, unlike SQL
                // Server.
                if (name != "#10" && !name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    output.ErrorToken(2812, "Could not find stored procedure '" + name + "'.");
                    output.DoneToken(TdsWriter.DoneProc, TdsWriter.Error | (reader.AtEnd ? 0 : TdsWriter.More), 0, 0);
                    continue;
                }
                string sql = (string)parameters[0].Value;
                parameters.RemoveRange(0, Math.Min(2, parameters.Count));
                Execute(sql, parameters, true, !reader.AtEnd);
            }
        }

        void ManageTransaction(TdsReader reader)
        {
            int request = reader.UShort();
            // The isolation level and name of the request are not read, and only begin, commit and
            // rollback are served; SQL Server also handles savepoints and distributed
            // transactions.
            if (request == 5) // TM_BEGIN_XACT: isolation level, name
            {
                Begin();
            }
            else if (request == 7 || request == 8) // TM_COMMIT_XACT, TM_ROLLBACK_XACT: name, flags (1: begin a new one)
            {
                reader.BVarChar();
                int flags = reader.AtEnd ? 0 : reader.Byte();
                if (request == 7) Commit(); else Rollback();
                if ((flags & 1) != 0) Begin();
            }
            else
            {
                throw new NotSupportedException("transaction manager request " + request + " is not supported by the stand-in");
            }
            output.DoneToken(TdsWriter.Done, 0, 0, 0);
        }

        void Begin()
        {
            // SQLite's BEGIN cannot nest, so a second BEGIN TRANSACTION fails here, whereas SQL
            // Server raises @@TRANCOUNT.
            Program.Execute(database, "BEGIN");
            transactionId = System.Threading.Interlocked.Increment(ref lastTransactionId);
            output.EnvChange(8, BitConverter.GetBytes(transactionId), new byte[0]);
        }

        void Commit()
        {
            Program.Execute(database, "COMMIT");
            output.EnvChange(9, new byte[0], BitConverter.GetBytes(transactionId));
            transactionId = 0;
        }

        void Rollback()
        {
            // Errors are swallowed, so ROLLBACK without an open transaction succeeds silently,
            // where SQL Server raises error 3903.
            try { Program.Execute(database, "ROLLBACK"); } catch (SqliteException) { }
            output.EnvChange(10, new byte[0], BitConverter.GetBytes(transactionId));
            transactionId = 0;
        }

        /// <summary>Runs a batch or an sp_executesql statement, statement by statement, writing their results.</summary>
        void Execute(string sql, List<KeyValuePair<string, object>> parameters, bool isProcedure, bool moreFollows)
        {
            List<string> statements = Split(sql);
            int done = isProcedure ? TdsWriter.DoneInProc : TdsWriter.Done;
            bool failed = false;
            // The first failing statement ends the batch, whereas SQL Server goes on after
            // statement-level errors such as constraint violations.
            for (int i = 0; i < statements.Count && !failed; i++)
            {
                int more = isProcedure || moreFollows || i < statements.Count - 1 ? TdsWriter.More : 0;
                try
                {
                    ExecuteStatement(statements[i], parameters, done, more);
                }
                catch (Exception e)
                {
                    if (e is IOException) throw;
                    failed = true;
                    output.ErrorToken(ErrorNumber(e.Message), LastLine(e.Message));
                    if (!isProcedure) output.DoneToken(TdsWriter.Done, TdsWriter.Error | (moreFollows ? TdsWriter.More : 0), 0, 0);
                }
            }
            if (isProcedure)
            {
                output.ReturnStatus(failed ? -6 : 0);
                output.DoneToken(TdsWriter.DoneProc, (failed ? TdsWriter.Error : 0) | (moreFollows ? TdsWriter.More : 0), 0, 0);
            }
            else if (statements.Count == 0)
            {
                output.DoneToken(TdsWriter.Done, moreFollows ? TdsWriter.More : 0, 0, 0);
            }
        }

        void ExecuteStatement(string statement, List<KeyValuePair<string, object>> parameters, int done, int more)
        {
            Match set = SetOption.Match(statement);
            if (set.Success)
            {
                // Only NOCOUNT and CONTEXT_INFO take effect; other SET options, such as XACT_ABORT
                // or TRANSACTION ISOLATION LEVEL, are accepted and ignored.
                string option = set.Groups[1].Value.ToUpperInvariant(), value = set.Groups[2].Value.Trim();
                if (option == "NOCOUNT") noCount = value.Equals("ON", StringComparison.OrdinalIgnoreCase);
                if (option == "CONTEXT_INFO") contextInfo = ContextInfo(value, parameters);
            }
            else if (BeginTransaction.IsMatch(statement)) Begin();
            else if (CommitTransaction.IsMatch(statement)) Commit();
            else if (RollbackTransaction.IsMatch(statement)) Rollback();
            else
            {
                ExecuteOnSqlite(statement, parameters, done, more);
                return;
            }
            output.DoneToken(done, more, 0, 0);
        }

        void ExecuteOnSqlite(string statement, List<KeyValuePair<string, object>> parameters, int done, int more)
        {
            // SCOPE_IDENTITY() and @@IDENTITY both become SQLite's last_insert_rowid(), an
            // integer, whereas SQL Server returns numeric(38,0) and tells the two apart; GETDATE()
            // becomes local time as text with milliseconds.
            string sql = GetDate.Replace(Identity.Replace(statement, "last_insert_rowid()"), "strftime('%Y-%m-%d %H:%M:%f','now','localtime')");
            using (SqliteCommand command = database.CreateCommand())
            {
                command.CommandText = sql;
                foreach (KeyValuePair<string, object> parameter in parameters)
                    command.Parameters.Add(new SqliteParameter(parameter.Key, parameter.Value ?? DBNull.Value));
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (reader.FieldCount > 0)
                    {
                        int rows = WriteResultSet(reader);
                        output.DoneToken(done, more | (noCount ? 0 : TdsWriter.Count), TdsWriter.Select, rows);
                        return;
                    }
                    // A row count is reported only when the statement starts with INSERT, REPLACE,
                    // UPDATE or DELETE, so one led by WITH gets none, unlike SQL Server.
                    string verb = statement.Split(new[] { ' ', '\t', '\r', '\n', '(' }, 2)[0].ToUpperInvariant();
                    int kind = verb == "INSERT" || verb == "REPLACE" ? TdsWriter.Insert : verb == "UPDATE" ? TdsWriter.Update : verb == "DELETE" ? TdsWriter.Delete : 0;
                    int status = more | (kind != 0 && !noCount ? TdsWriter.Count : 0);
                    output.DoneToken(done, status, kind, kind != 0 ? reader.RecordsAffected : 0);
                }
            }
        }

        /// <summary>Writes COLMETADATA and ROW tokens; column types come from the declared SQLite type, else from the values.</summary>
        int WriteResultSet(SqliteDataReader reader)
        {
            int count = reader.FieldCount;
            string[] names = new string[count];
            Kind[] kinds = new Kind[count];
            int[] scales = new int[count];
            bool[] isMax = new bool[count];
            for (int i = 0; i < count; i++)
            {
                names[i] = reader.GetName(i);
                string declared = reader.GetDataTypeName(i) ?? "";
                kinds[i] = DeclaredKind(declared.ToUpperInvariant());
                Match size = DecimalSize.Match(declared);
                scales[i] = size.Success ? Math.Min(28, int.Parse(size.Groups[1].Value)) : declared.ToUpperInvariant().Contains("MONEY") ? 4 : -1;
            }

            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[count];
                for (int i = 0; i < count; i++) row[i] = reader.IsDBNull(i) ? null : ReadColumn(reader, i, kinds[i]);
                rows.Add(row);
            }

            for (int i = 0; i < count; i++)
            {
                if (kinds[i] == Kind.Unknown) kinds[i] = InferKind(rows, i);
                bool scaleFromData = scales[i] < 0;
                if (scaleFromData) scales[i] = 0;
                for (int r = 0; r < rows.Count; r++)
                {
                    object value = rows[r][i] = Convert(rows[r][i], kinds[i]);
                    if (value is decimal && scaleFromData) scales[i] = Math.Max(scales[i], decimal.GetBits((decimal)value)[3] >> 16 & 0xFF);
                    while (value is long && !Fits((long)value, kinds[i])) kinds[i]++;
                    // A text or binary column is sent as (max) only when a value in this result
                    // exceeds 4000 characters or 8000 bytes, so one column's type can differ
                    // between queries.
                    if (value is string && ((string)value).Length > 4000 || value is byte[] && ((byte[])value).Length > 8000) isMax[i] = true;
                }
            }

            output.ColumnMetadata(names, kinds, scales, isMax);
            foreach (object[] row in rows)
            {
                output.Byte(0xD1);
                for (int i = 0; i < count; i++) output.Value(kinds[i], scales[i], isMax[i], row[i]);
            }
            return rows.Count;
        }

        static Kind DeclaredKind(string declared)
        {
            if (declared == "") return Kind.Unknown;
            if (declared.Contains("UNIQUEIDENTIFIER") || declared.Contains("GUID")) return Kind.Guid;
            if (declared.Contains("BIGINT")) return Kind.BigInt;
            if (declared.Contains("SMALLINT")) return Kind.SmallInt;
            if (declared.Contains("TINYINT")) return Kind.TinyInt;
            if (declared.Contains("INT")) return Kind.Int;
            if (declared.Contains("BIT") || declared.Contains("BOOL")) return Kind.Bit;
            if (declared.Contains("DATE") || declared.Contains("TIME")) return Kind.DateTime;
            if (declared.Contains("DEC") || declared.Contains("NUMERIC") || declared.Contains("MONEY")) return Kind.Decimal;
            if (declared.Contains("REAL") || declared.Contains("FLOA") || declared.Contains("DOUB")) return Kind.Float;
            if (declared.Contains("BLOB") || declared.Contains("BINARY") || declared.Contains("IMAGE")) return Kind.Binary;
            return Kind.String;
        }

        static object ReadColumn(SqliteDataReader reader, int i, Kind kind)
        {
            switch (kind)
            {
                case Kind.TinyInt: case Kind.SmallInt: case Kind.Int: case Kind.BigInt: case Kind.Bit:
                    return reader.GetInt64(i);
                case Kind.Float: case Kind.Decimal:
                    return reader.GetDouble(i);
                default:
                    return reader.GetValue(i);
            }
        }

        static Kind InferKind(List<object[]> rows, int i)
        {
            Kind kind = Kind.Unknown;
            foreach (object[] row in rows)
            {
                object value = row[i];
                Kind next = value == null ? kind : value is long ? Kind.Int : value is double ? Kind.Float : value is byte[] ? Kind.Binary
                    : value is string && IsDateText((string)value) ? Kind.DateTime : Kind.String;
                if (kind == Kind.Unknown || kind == next) kind = next;
                else if ((kind == Kind.Int || kind == Kind.Float) && (next == Kind.Int || next == Kind.Float)) kind = Kind.Float;
                else kind = Kind.String;
            }
            return kind == Kind.Unknown ? Kind.String : kind;
        }

        static bool IsDateText(string value)
        {
            DateTime ignored;
            return value.Length == 23 && DateTime.TryParseExact(value, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out ignored);
        }

        static bool Fits(long value, Kind kind)
        {
            if (kind == Kind.TinyInt) return value >= 0 && value <= 255;
            if (kind == Kind.SmallInt) return value >= short.MinValue && value <= short.MaxValue;
            if (kind == Kind.Int) return value >= int.MinValue && value <= int.MaxValue;
            return true;
        }

        /// <summary>Converts a value read from SQLite to the .NET type that TdsWriter.Value expects for the kind.</summary>
        static object Convert(object value, Kind kind)
        {
            if (value == null) return null;
            IFormatProvider invariant = CultureInfo.InvariantCulture;
            switch (kind)
            {
                case Kind.TinyInt: case Kind.SmallInt: case Kind.Int: case Kind.BigInt:
                    return System.Convert.ToInt64(value, invariant);
                case Kind.Bit:
                    return System.Convert.ToInt64(value, invariant) != 0;
                case Kind.Float:
                    return System.Convert.ToDouble(value, invariant);
                case Kind.Decimal:
                    return System.Convert.ToDecimal(value, invariant);
                case Kind.DateTime:
                    return value is DateTime ? value : DateTime.ParseExact(System.Convert.ToString(value, invariant), DateFormats, invariant, DateTimeStyles.None);
                case Kind.Guid:
                    return value is Guid ? value : value is byte[] ? new Guid((byte[])value) : new Guid(System.Convert.ToString(value, invariant));
                case Kind.Binary:
                    return value is byte[] ? value : Encoding.UTF8.GetBytes(System.Convert.ToString(value, invariant));
                default:
                    if (value is byte[]) return Encoding.UTF8.GetString((byte[])value);
                    if (value is double) return ((double)value).ToString("R", invariant);
                    if (value is DateTime) return TdsReader.DateText((DateTime)value);
                    return System.Convert.ToString(value, invariant);
            }
        }

        static byte[] ContextInfo(string value, List<KeyValuePair<string, object>> parameters)
        {
            foreach (KeyValuePair<string, object> parameter in parameters)
                if (parameter.Key.Equals(value, StringComparison.OrdinalIgnoreCase)) return parameter.Value as byte[];
            if (!value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return null;
            byte[] bytes = new byte[(value.Length - 2) / 2];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = byte.Parse(value.Substring(2 + 2 * i, 2), NumberStyles.HexNumber);
            return bytes;
        }

        /// <summary>Splits T-SQL text at the semicolons outside quotes, brackets and comments; drops leading comments.</summary>
        static List<string> Split(string text)
        {
            List<string> statements = new List<string>();
            int start = 0;
            for (int i = 0; i <= text.Length; i++)
            {
                char c = i < text.Length ? text[i] : ';', next = i + 1 < text.Length ? text[i + 1] : '\0';
                int end = i;
                if (c == ';')
                {
                    string statement = LeadingComments.Replace(text.Substring(start, i - start), "").Trim();
                    if (statement != "") statements.Add(statement);
                    start = i + 1;
                }
                else if (c == '\'' || c == '"' || c == '[') end = text.IndexOf(c == '[' ? ']' : c, i + 1);
                else if (c == '-' && next == '-') end = text.IndexOf('\n', i);
                else if (c == '/' && next == '*') end = text.IndexOf("*/", i + 2, StringComparison.Ordinal) + 1;
                i = end < i ? text.Length - 1 : end;
            }
            return statements;
        }

        static int ErrorNumber(string message)
        {
            if (message.Contains("UNIQUE constraint failed")) return 2627;
            if (message.Contains("FOREIGN KEY constraint failed") || message.Contains("CHECK constraint failed")) return 547;
            if (message.Contains("NOT NULL constraint failed")) return 515;
            if (message.Contains("no such table")) return 208;
            // Only these SQLite messages map to SQL Server numbers; a UNIQUE failure is always
            // 2627, never 2601, and anything else is 50000.
            return 50000;
        }

        static string LastLine(string message)
        {
            string[] lines = message.Trim().Split('\n');
            return lines[lines.Length - 1].Trim();
        }

        byte[] ReadMessage(out int type, out int status)
        {
            MemoryStream message = new MemoryStream();
            type = status = 0;
            for (bool first = true; ; first = false)
            {
                byte[] header = ReadExactly(8);
                if (header == null) return null;
                if (first) { type = header[0]; status = header[1]; }
                byte[] body = ReadExactly(((header[2] << 8) | header[3]) - 8);
                if (body == null) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) <= 0) return null;
            return buffer;
        }

        /// <summary>Sends a response as tabular result packets (type 4) no larger than the negotiated packet size.</summary>
        void Send(byte[] payload)
        {
            int offset = 0, packetId = 1;
            do
            {
                int length = Math.Min(packetSize - 8, payload.Length - offset);
                byte[] packet = new byte[length + 8];
                packet[0] = 4;
                packet[1] = (byte)(offset + length == payload.Length ? 1 : 0);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                // The SPID bytes stay zero, whereas SQL Server puts the session ID there.
                packet[6] = (byte)packetId++;
                Buffer.BlockCopy(payload, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < payload.Length);
        }
    }
}
