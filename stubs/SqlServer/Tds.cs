// A plain stand-in for Microsoft SQL Server for this project's tests and runs. It speaks only the
// TDS requests that the project's System.Data.SqlClient (under Mono) sends, and runs them on SQLite.
// This file: reading request payloads (RPC parameter values included) and writing response tokens.
using System;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>Reads the payload of one TDS request message.</summary>
    sealed class TdsReader
    {
        static readonly Encoding Ansi = Encoding.GetEncoding(1252);
        readonly byte[] data;
        int position;

        public TdsReader(byte[] data, int position)
        {
            this.data = data;
            this.position = position;
        }

        public bool AtEnd { get { return position >= data.Length; } }
        public int Peek() { return data[position]; }
        public int Byte() { return data[position++]; }
        public int UShort() { position += 2; return BitConverter.ToUInt16(data, position - 2); }
        public int Int() { position += 4; return BitConverter.ToInt32(data, position - 4); }
        public long Long() { position += 8; return BitConverter.ToInt64(data, position - 8); }
        public int UShortAt(int offset) { return BitConverter.ToUInt16(data, offset); }
        public int IntAt(int offset) { return BitConverter.ToInt32(data, offset); }
        public string UnicodeAt(int offset, int chars) { return Encoding.Unicode.GetString(data, offset, chars * 2); }

        public byte[] Bytes(int count)
        {
            byte[] result = new byte[count];
            Buffer.BlockCopy(data, position, result, 0, count);
            position += count;
            return result;
        }

        public string Unicode(int chars) { return Encoding.Unicode.GetString(Bytes(chars * 2)); }
        public string BVarChar() { return Unicode(Byte()); }
        public string Rest() { return Unicode((data.Length - position) / 2); }

        /// <summary>Skips the ALL_HEADERS block that starts SQL batch, RPC and transaction manager requests.</summary>
        public void SkipAllHeaders() { int length = Int(); position += length - 4; }

        /// <summary>Reads TYPE_INFO and the value of one RPC parameter, as the value to bind in SQLite.</summary>
        public object ParameterValue()
        {
            int type = Byte();
            switch (type)
            {
                case 0x26: // INTN
                    {
                        Byte();
                        int length = Byte();
                        if (length == 0) return null;
                        if (length == 1) return (long)Byte();
                        if (length == 2) return (long)(short)UShort();
                        if (length == 4) return (long)Int();
                        return Long();
                    }
                case 0x68: // BITN
                    Byte();
                    if (Byte() == 0) return null;
                    return Byte() != 0 ? 1L : 0L;
                case 0x6D: // FLTN
                    {
                        Byte();
                        int length = Byte();
                        if (length == 0) return null;
                        return length == 4 ? (double)BitConverter.ToSingle(Bytes(4), 0) : BitConverter.ToDouble(Bytes(8), 0);
                    }
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                    {
                        Byte();
                        Byte();
                        int scale = Byte();
                        int length = Byte();
                        if (length == 0) return null;
                        bool positive = Byte() == 1;
                        byte[] magnitude = new byte[length];
                        Buffer.BlockCopy(Bytes(length - 1), 0, magnitude, 0, length - 1);
                        // The value becomes a double, as do MONEY values below, so digits beyond
                        // about 15 significant ones are lost, whereas SQL Server keeps up to 38.
                        double value = (double)new BigInteger(magnitude) / Math.Pow(10, scale);
                        return positive ? value : -value;
                    }
                case 0x6E: // MONEYN
                    {
                        Byte();
                        int length = Byte();
                        if (length == 0) return null;
                        if (length == 4) return Int() / 10000.0;
                        long high = Int();
                        return ((high << 32) | (uint)Int()) / 10000.0;
                    }
                case 0x6F: // DATETIMN
                    {
                        Byte();
                        int length = Byte();
                        if (length == 0) return null;
                        if (length == 4) return DateText(new DateTime(1900, 1, 1).AddDays(UShort()).AddMinutes(UShort()));
                        int days = Int();
                        return DateText(new SqlDateTime(days, Int()).Value);
                    }
                case 0x28: // DATEN
                    if (Byte() == 0) return null;
                    return DateText(new DateTime(1, 1, 1).AddDays(ThreeByteDays()));
                case 0x2A: // DATETIME2N
                    {
                        int scale = Byte();
                        int length = Byte();
                        if (length == 0) return null;
                        byte[] timeBytes = new byte[8];
                        Buffer.BlockCopy(Bytes(length - 3), 0, timeBytes, 0, length - 3);
                        long ticks = BitConverter.ToInt64(timeBytes, 0) * (long)Math.Pow(10, 7 - scale);
                        return DateText(new DateTime(1, 1, 1).AddDays(ThreeByteDays()).AddTicks(ticks));
                    }
                case 0x24: // GUID
                    Byte();
                    if (Byte() == 0) return null;
                    return new Guid(Bytes(16)).ToString();
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                case 0xA7: // BIGVARCHAR
                case 0xAF: // BIGCHAR
                case 0xA5: // BIGVARBINARY
                case 0xAD: // BIGBINARY
                    {
                        int maxLength = UShort();
                        bool isText = type != 0xA5 && type != 0xAD;
                        if (isText) Bytes(5); // collation
                        byte[] bytes = maxLength == 0xFFFF ? PartiallyLengthPrefixed() : VarBytes(UShort(), 0xFFFF);
                        if (bytes == null || !isText) return bytes;
                        // varchar and char text is decoded as code page 1252 whatever the skipped
                        // collation says, whereas SQL Server uses the collation's code page.
                        return (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Ansi).GetString(bytes);
                    }
                case 0x63: // NTEXT
                case 0x23: // TEXT
                case 0x22: // IMAGE
                    {
                        Int();
                        if (type != 0x22) Bytes(5); // collation
                        byte[] bytes = VarBytes(Int(), -1);
                        if (bytes == null || type == 0x22) return bytes;
                        return (type == 0x63 ? Encoding.Unicode : Ansi).GetString(bytes);
                    }
                default:
                    // Other types, such as time, datetimeoffset, xml, sql_variant and table-valued
                    // parameters, are refused here, though SQL Server accepts them.
                    throw new NotSupportedException("parameter type 0x" + type.ToString("X2") + " is not supported by the stand-in");
            }
        }

        int ThreeByteDays() { return Byte() | (Byte() << 8) | (Byte() << 16); }

        byte[] VarBytes(int length, int nullLength) { return length == nullLength ? null : Bytes(length); }

        byte[] PartiallyLengthPrefixed()
        {
            if (Long() == -1) return null;
            MemoryStream value = new MemoryStream();
            for (int chunk = Int(); chunk != 0; chunk = Int()) value.Write(Bytes(chunk), 0, chunk);
            return value.ToArray();
        }

        public static string DateText(DateTime value)
        {
            // Date and time parameters are bound as this text, so datetime2 fractions finer than a
            // millisecond are dropped, whereas SQL Server keeps 100-nanosecond steps.
            return value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The SQL Server type a result column is sent as.</summary>
    /// <remarks>The integer kinds are in widening order.</remarks>
    enum Kind { Unknown, TinyInt, SmallInt, Int, BigInt, Bit, Float, Decimal, DateTime, Guid, String, Binary }

    /// <summary>Collects the response tokens of one request.</summary>
    sealed class TdsWriter
    {
        public const int Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        public const int More = 0x01, Error = 0x02, Count = 0x10, Attention = 0x20;
        public const int Select = 0xC1, Insert = 0xC3, Delete = 0xC4, Update = 0xC5;
        public const string ServerName = "SQLSERVERSTANDIN";
        // SQL_Latin1_General_CP1_CI_AS
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
        readonly MemoryStream buffer = new MemoryStream();

        public byte[] ToArray() { return buffer.ToArray(); }
        public void Clear() { buffer.SetLength(0); }

        public void Byte(int value) { buffer.WriteByte((byte)value); }
        public void UShort(int value) { Byte(value); Byte(value >> 8); }
        public void Int(int value) { UShort(value); UShort(value >> 16); }
        public void Long(long value) { Int((int)value); Int((int)(value >> 32)); }
        public void Bytes(byte[] value) { buffer.Write(value, 0, value.Length); }
        public void Unicode(string value) { Bytes(Encoding.Unicode.GetBytes(value)); }
        public void BVarChar(string value) { Byte(value.Length); Unicode(value); }

        public void PreLoginResponse()
        {
            // VERSION 12.0.2000, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT = 0, THREADID (empty), MARS = off
            int[,] options = { { 0, 6 }, { 1, 1 }, { 2, 1 }, { 3, 0 }, { 4, 1 } };
            int offset = options.GetLength(0) * 5 + 1;
            for (int i = 0; i < options.GetLength(0); i++)
            {
                Byte(options[i, 0]);
                Byte(offset >> 8); Byte(offset);
                Byte(0); Byte(options[i, 1]);
                offset += options[i, 1];
            }
            Byte(0xFF);
            Bytes(new byte[] { 12, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
        }

        public void LoginAck()
        {
            const string program = "Microsoft SQL Server";
            Byte(0xAD);
            UShort(1 + 4 + 1 + program.Length * 2 + 4);
            Byte(1); // SQL_TSQL
            Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4, high byte first
            BVarChar(program);
            Bytes(new byte[] { 12, 0, 0x07, 0xD0 });
        }

        public void EnvChange(int type, string newValue, string oldValue)
        {
            Byte(0xE3);
            UShort(3 + 2 * (newValue.Length + oldValue.Length));
            Byte(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        public void EnvChange(int type, byte[] newValue, byte[] oldValue)
        {
            Byte(0xE3);
            UShort(3 + newValue.Length + oldValue.Length);
            Byte(type);
            Byte(newValue.Length); Bytes(newValue);
            Byte(oldValue.Length); Bytes(oldValue);
        }

        public void DoneToken(int token, int status, int command, long count)
        {
            Byte(token);
            UShort(status);
            UShort(command);
            Long(count);
        }

        public void ReturnStatus(int value) { Byte(0x79); Int(value); }

        public void ErrorToken(int number, string message)
        {
            Byte(0xAA);
            UShort(4 + 1 + 1 + 2 + message.Length * 2 + 1 + ServerName.Length * 2 + 1 + 4);
            Int(number);
            Byte(1); // state
            Byte(16); // class
            UShort(message.Length); Unicode(message);
            BVarChar(ServerName);
            BVarChar(""); // procedure
            Int(1); // line
        }

        public void ColumnMetadata(string[] names, Kind[] kinds, int[] scales, bool[] isMax)
        {
            Byte(0x81);
            UShort(names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                Int(0); // user type
                // Every column is flagged nullable, NOT NULL or not, unlike SQL Server.
                UShort(0x0009); // nullable, updatable
                switch (kinds[i])
                {
                    case Kind.TinyInt: Byte(0x26); Byte(1); break;
                    case Kind.SmallInt: Byte(0x26); Byte(2); break;
                    case Kind.Int: Byte(0x26); Byte(4); break;
                    case Kind.BigInt: Byte(0x26); Byte(8); break;
                    case Kind.Bit: Byte(0x68); Byte(1); break;
                    case Kind.Float: Byte(0x6D); Byte(8); break;
                    // Decimal columns always report precision 38 with the scale found, not the
                    // declared precision.
                    case Kind.Decimal: Byte(0x6A); Byte(17); Byte(38); Byte(scales[i]); break;
                    // All date and time columns go out as the old datetime type with 1/300-second
                    // steps, so date and datetime2 columns come back as datetime.
                    case Kind.DateTime: Byte(0x6F); Byte(8); break;
                    case Kind.Guid: Byte(0x24); Byte(16); break;
                    case Kind.Binary: Byte(0xA5); UShort(isMax[i] ? 0xFFFF : 8000); break;
                    // Text columns are always nvarchar, even when declared varchar or char.
                    default: Byte(0xE7); UShort(isMax[i] ? 0xFFFF : 8000); Bytes(Collation); break;
                }
                BVarChar(names[i]);
            }
        }

        /// <summary>Writes one value of a ROW token; the value is already of the kind's .NET type.</summary>
        public void Value(Kind kind, int scale, bool isMax, object value)
        {
            switch (kind)
            {
                case Kind.TinyInt: case Kind.SmallInt: case Kind.Int: case Kind.BigInt:
                    if (value == null) { Byte(0); break; }
                    int size = kind == Kind.TinyInt ? 1 : kind == Kind.SmallInt ? 2 : kind == Kind.Int ? 4 : 8;
                    Byte(size);
                    for (int i = 0; i < size; i++) Byte((int)((long)value >> (8 * i)));
                    break;
                case Kind.Bit:
                    if (value == null) { Byte(0); break; }
                    Byte(1); Byte((bool)value ? 1 : 0);
                    break;
                case Kind.Float:
                    if (value == null) { Byte(0); break; }
                    Byte(8); Bytes(BitConverter.GetBytes((double)value));
                    break;
                case Kind.Decimal:
                    if (value == null) { Byte(0); break; }
                    decimal number = Math.Round((decimal)value, scale, MidpointRounding.AwayFromZero);
                    int[] bits = decimal.GetBits(number);
                    BigInteger magnitude = ((BigInteger)(uint)bits[2] << 64) | ((BigInteger)(uint)bits[1] << 32) | (uint)bits[0];
                    magnitude *= BigInteger.Pow(10, scale - ((bits[3] >> 16) & 0xFF));
                    byte[] digits = new byte[16];
                    byte[] raw = magnitude.ToByteArray();
                    Buffer.BlockCopy(raw, 0, digits, 0, Math.Min(raw.Length, 16));
                    Byte(17); Byte(number < 0 ? 0 : 1); Bytes(digits);
                    break;
                case Kind.DateTime:
                    if (value == null) { Byte(0); break; }
                    DateTime date = (DateTime)value;
                    int days = (date.Date - BaseDate).Days;
                    long ticks = (long)Math.Round(date.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    if (ticks >= 300L * 86400) { days++; ticks = 0; }
                    Byte(8); Int(days); Int((int)ticks);
                    break;
                case Kind.Guid:
                    if (value == null) { Byte(0); break; }
                    Byte(16); Bytes(((Guid)value).ToByteArray());
                    break;
                default:
                    byte[] bytes = value == null ? null : kind == Kind.Binary ? (byte[])value : Encoding.Unicode.GetBytes((string)value);
                    if (!isMax) { UShort(bytes == null ? 0xFFFF : bytes.Length); if (bytes != null) Bytes(bytes); break; }
                    if (bytes == null) { Long(-1); break; }
                    Long(bytes.Length);
                    if (bytes.Length > 0) { Int(bytes.Length); Bytes(bytes); }
                    Int(0);
                    break;
            }
        }
    }
}
