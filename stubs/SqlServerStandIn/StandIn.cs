// Stand-in for SQL Server, because none can be had on these machines. It is not SQL Server: it
// speaks TDS 7.4, without encryption, to System.Data.SqlClient on 127.0.0.1 and hands every
// statement and procedure call on to MariaDB through MySqlConnector, serving the requests that
// DBHelper sends: SQL batches (with the FillSchema wrapping and sp_pkeys), sp_executesql,
// sp_procedure_params_100_managed for DeriveParameters, and calls of procedures and functions.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MySqlConnector;

namespace SqlServerStandIn
{
    public static class StandIn
    {
        /// <summary>
        /// The MariaDB database that does the work: the setting MARIADB_CONNECTION, whose default
        /// is what stubs/mariadb.sh creates.
        /// </summary>
        public static readonly string MariaDb = Environment.GetEnvironmentVariable("MARIADB_CONNECTION")
            ?? "Server=127.0.0.1;Database=dbhelper;User ID=dbhelper;Password=dbhelper";

        public static void Main(string[] args)
        {
            Console.WriteLine("SQL Server stand-in listening on " + Start(args.Length > 0 ? int.Parse(args[0]) : 1433).LocalEndpoint);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Listens on 127.0.0.1 (port 0 takes a free one) and serves each client on its own thread.</summary>
        public static TcpListener Start(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }
    }

    /// <summary>A column or parameter as TDS describes it: its type byte, length, precision, scale and nullability.</summary>
    record Meta(string Name, byte Type, int Len, byte Prec = 0, byte Scale = 0, bool Null = true);

    class Session
    {
        const byte INTN = 0x26, BITN = 0x68, FLTN = 0x6D, DECIMALN = 0x6A, NUMERICN = 0x6C, DATETIMN = 0x6F, DATEN = 0x28,
            NVARCHAR = 0xE7, NCHAR = 0xEF, BIGVARCHR = 0xA7, BIGCHAR = 0xAF;
        const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
        // Latin1_General, case-insensitive, sort id 52: code page 1252 for varchar and char.
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly Encoding Ansi = CodePagesEncodingProvider.Instance.GetEncoding(1252);

        // The nullable TDS type and length that a column of each .NET type goes back as.
        static readonly Dictionary<Type, (byte Type, int Len)> ClrTypes = new Dictionary<Type, (byte, int)>
        {
            [typeof(bool)] = (BITN, 1), [typeof(byte)] = (INTN, 1), [typeof(sbyte)] = (INTN, 2), [typeof(short)] = (INTN, 2),
            [typeof(ushort)] = (INTN, 4), [typeof(int)] = (INTN, 4), [typeof(uint)] = (INTN, 8), [typeof(long)] = (INTN, 8),
            [typeof(ulong)] = (INTN, 8), [typeof(float)] = (FLTN, 4), [typeof(double)] = (FLTN, 8), [typeof(DateTime)] = (DATETIMN, 8),
        };

        // MariaDB's parameter types as the SqlDbType that DeriveParameters gives the caller; others go as NVarChar.
        static readonly Dictionary<string, SqlDbType> SqlTypes = new Dictionary<string, SqlDbType>
        {
            ["int"] = SqlDbType.Int, ["bigint"] = SqlDbType.BigInt, ["smallint"] = SqlDbType.SmallInt, ["tinyint"] = SqlDbType.TinyInt,
            ["bit"] = SqlDbType.Bit, ["decimal"] = SqlDbType.Decimal, ["float"] = SqlDbType.Real, ["double"] = SqlDbType.Float,
            ["varchar"] = SqlDbType.VarChar, ["char"] = SqlDbType.Char, ["datetime"] = SqlDbType.DateTime, ["date"] = SqlDbType.Date,
        };

        const string RoutineSql = "SELECT r.ROUTINE_TYPE, p.PARAMETER_MODE, p.PARAMETER_NAME, p.DATA_TYPE, p.CHARACTER_MAXIMUM_LENGTH, "
            + "p.NUMERIC_PRECISION, p.NUMERIC_SCALE, p.DATETIME_PRECISION FROM information_schema.ROUTINES r "
            + "LEFT JOIN information_schema.PARAMETERS p ON p.SPECIFIC_SCHEMA = r.ROUTINE_SCHEMA AND p.SPECIFIC_NAME = r.ROUTINE_NAME "
            + "AND p.ORDINAL_POSITION > 0 WHERE r.ROUTINE_SCHEMA = DATABASE() AND r.ROUTINE_NAME = @name ORDER BY p.ORDINAL_POSITION";

        const string PkeysSql = "SELECT TABLE_SCHEMA AS TABLE_QUALIFIER, TABLE_SCHEMA AS TABLE_OWNER, TABLE_NAME, COLUMN_NAME, "
            + "ORDINAL_POSITION AS KEY_SEQ, CONSTRAINT_NAME AS PK_NAME FROM information_schema.KEY_COLUMN_USAGE "
            + "WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @table AND CONSTRAINT_NAME = 'PRIMARY' ORDER BY ORDINAL_POSITION";

        static readonly List<Meta> ProcParamColumns = new List<Meta>
        {
            new Meta("PARAMETER_NAME", NVARCHAR, 256), new Meta("PARAMETER_TYPE", INTN, 2), new Meta("MANAGED_DATA_TYPE", INTN, 2),
            new Meta("CHARACTER_MAXIMUM_LENGTH", INTN, 4), new Meta("NUMERIC_PRECISION", INTN, 2), new Meta("NUMERIC_SCALE", INTN, 2),
            new Meta("SS_DATETIME_PRECISION", INTN, 2),
        };

        readonly TcpClient client;
        readonly NetworkStream net;
        MySqlConnection db;
        byte packetId;

        public Session(TcpClient client)
        {
            this.client = client;
            net = client.GetStream();
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    var (type, message) = Receive();
                    var w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                    // Only the four message types handled here are answered with tokens; any
                    // other, an attention for one, gets an empty reply packet, where SQL Server
                    // acknowledges an attention with a DONE token.
                    if (type == 0x12) PreLogin(w);
                    else if (type == 0x10) Login(w);
                    else if (type == 0x01) Batch(w, message);
                    else if (type == 0x03) Rpc(w, message);
                    Send(((MemoryStream)w.BaseStream).ToArray());
                }
            }
            catch (IOException) { }
            finally
            {
                db?.Dispose();
                client.Dispose();
            }
        }

        (byte, byte[]) Receive()
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                net.ReadExactly(header);
                var payload = new byte[(header[2] << 8 | header[3]) - 8];
                net.ReadExactly(payload);
                message.Write(payload);
            } while ((header[1] & 1) == 0);
            return (header[0], message.ToArray());
        }

        void Send(byte[] data)
        {
            for (int offset = 0; ; offset += 4088)
            {
                int n = Math.Min(4088, data.Length - offset);
                bool last = offset + n == data.Length;
                net.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, ++packetId, 0 });
                net.Write(data, offset, n);
                if (last) break;
            }
        }

        /// <summary>
        /// The client's PRELOGIN options are not read, and this same reply goes back every time,
        /// where SQL Server answers what the client asked for.
        /// </summary>
        static void PreLogin(BinaryWriter w)
        {
            // VERSION at offset 11 (6 bytes) and ENCRYPTION at offset 17: 2, encryption not supported.
            w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2 });
        }

        /// <summary>
        /// The login message is not read: user, password and database are ignored, and every login
        /// opens the same MariaDB connection, unlike SQL Server, which checks the credentials and
        /// refuses a bad login.
        /// </summary>
        void Login(BinaryWriter w)
        {
            try
            {
                db = new MySqlConnection(StandIn.MariaDb);
                db.Open();
            }
            catch (Exception ex)
            {
                Error(w, ex);
                return;
            }
            Token(w, 0xE3, b => { b.Write((byte)1); BVarChar(b, db.Database); BVarChar(b, ""); });
            Token(w, 0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(Collation); b.Write((byte)0); });
            Token(w, 0xAD, b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(b, "SQL Server stand-in"); b.Write(new byte[] { 11, 0, 0, 0 }); });
            Done(w, DONE, 0, 0, 0);
        }

        void Batch(BinaryWriter w, byte[] message)
        {
            string sql = Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0));
            // DataAdapter.FillSchema wraps its query in these SET statements: columns and keys, no rows.
            bool schemaOnly = sql.Contains("SET FMTONLY ON;");
            // SQL Server would run these SET statements; here they are cut out before MariaDB sees
            // the batch, and FMTONLY ON survives only as the schemaOnly flag.
            sql = Regex.Replace(sql, @"\s*SET (FMTONLY|NO_BROWSETABLE) (ON|OFF);", "");
            using var cmd = new MySqlCommand(sql, db);
            // Only a batch that is a single EXEC of sp_pkeys with one N'...' table name is
            // recognised. SQL Server's sp_pkeys also takes owner and qualifier arguments, which
            // this pattern rejects, so such a batch goes to MariaDB unchanged.
            var pkeys = Regex.Match(sql, @"^\s*exec(ute)?\s+sp_pkeys\s+N'((?:[^']|'')*)'\s*$", RegexOptions.IgnoreCase);
            if (pkeys.Success)
            {
                cmd.CommandText = PkeysSql;
                cmd.Parameters.AddWithValue("@table", pkeys.Groups[2].Value.Replace("''", "'"));
            }
            try
            {
                long count = Run(w, cmd, DONE, schemaOnly);
                Done(w, DONE, count >= 0 ? 0x10 : 0, 0, count);
            }
            catch (Exception ex)
            {
                Error(w, ex);
            }
        }

        void Rpc(BinaryWriter w, byte[] message)
        {
            var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            r.BaseStream.Position = r.ReadInt32();
            int nameLength = r.ReadUInt16();
            // Of the ids TDS allows in place of a procedure name, only 10 is recognised; any other
            // gives an empty name, where SQL Server runs the system procedure with that id.
            string name = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "") : new string(r.ReadChars(nameLength));
            r.ReadUInt16();
            var pars = new List<(Meta Meta, bool Out, object Value)>();
            try
            {
                while (r.BaseStream.Position < message.Length)
                {
                    string parName = new string(r.ReadChars(r.ReadByte()));
                    bool output = (r.ReadByte() & 1) != 0;
                    var meta = ReadTypeInfo(r, parName);
                    pars.Add((meta, output, ReadValue(r, meta)));
                }
                long count = -1;
                int status = 0;
                using var cmd = new MySqlCommand(null, db);
                // Only @procedure_name is read, so the schema, group and parameter-name arguments
                // that SQL Server's version also filters on are ignored.
                if (name.Contains("sp_procedure_params_100_managed"))
                {
                    var rows = Routine((string)pars.First(p => p.Meta.Name == "@procedure_name").Value);
                    var parameters = rows.Where(p => p[2] is string).Select(p => new object[]
                    {
                        "@" + p[2], (short)(p[1] is "OUT" or "INOUT" ? 2 : 1),
                        (short)(SqlTypes.TryGetValue((string)p[3], out var t) ? t : SqlDbType.NVarChar),
                        p[4] is DBNull ? p[4] : Convert.ToInt64(p[4]) > 8000 ? -1 : Convert.ToInt32(p[4]),
                        Small(p[5]), Small(p[6]), Small(p[7]),
                    });
                    var returnValue = new object[] { "@RETURN_VALUE", (short)4, (short)SqlDbType.Int, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value };
                    Table(w, ProcParamColumns, rows.Count == 0 ? parameters : parameters.Prepend(returnValue), DONEINPROC);
                }
                else if (name == "sp_executesql")
                {
                    cmd.CommandText = (string)pars[0].Value;
                    // The second argument, the parameter declarations, is skipped: parameters
                    // reach MariaDB by name with their values only, not with the declared types
                    // that SQL Server applies.
                    foreach (var p in pars.Skip(2)) cmd.Parameters.AddWithValue(p.Meta.Name, p.Value);
                    count = Run(w, cmd, DONEINPROC);
                }
                else
                {
                    // Any schema or database prefix and the brackets are dropped, so the routine
                    // is always looked up in MariaDB's current database, whatever schema the
                    // caller names.
                    cmd.CommandText = name.Split('.').Last().Trim('[', ']');
                    cmd.CommandType = CommandType.StoredProcedure;
                    foreach (var p in pars)
                        cmd.Parameters.Add(new MySqlParameter(p.Meta.Name, p.Value) { Direction = p.Out ? ParameterDirection.InputOutput : ParameterDirection.Input });
                    var routine = Routine(cmd.CommandText);
                    if (routine.Count > 0 && (string)routine[0][0] == "FUNCTION")
                    {
                        // A stored function's value is the return status, as RETURN n is in SQL Server.
                        var result = cmd.Parameters.Add(new MySqlParameter { Direction = ParameterDirection.ReturnValue });
                        cmd.ExecuteNonQuery();
                        status = Convert.ToInt32(result.Value);
                    }
                    else count = Run(w, cmd, DONEINPROC);
                }
                if (count >= 0) Done(w, DONEINPROC, 0x11, 0, count);
                // For a procedure the return status is always 0 here, whereas SQL Server returns
                // the value of the procedure's RETURN statement.
                w.Write((byte)0x79);
                w.Write(status);
                for (int i = 0; i < pars.Count; i++)
                {
                    if (!pars[i].Out) continue;
                    w.Write((byte)0xAC);
                    w.Write((ushort)i);
                    BVarChar(w, pars[i].Meta.Name);
                    w.Write((byte)1);
                    w.Write(0);
                    w.Write((ushort)0);
                    TypeInfo(w, pars[i].Meta);
                    Value(w, pars[i].Meta, cmd.Parameters[pars[i].Meta.Name].Value);
                }
                Done(w, DONEPROC, 0, 0, 0);
            }
            catch (Exception ex)
            {
                Error(w, ex);
            }
        }

        /// <summary>The routine's type with each of its parameters, in order; no rows when there is no such routine.</summary>
        List<object[]> Routine(string name)
        {
            using var cmd = new MySqlCommand(RoutineSql, db);
            cmd.Parameters.AddWithValue("@name", name);
            using var reader = cmd.ExecuteReader();
            return Rows(reader).ToList();
        }

        /// <summary>Runs the command, sends each of its result sets and returns the rows it changed (-1 for none).</summary>
        long Run(BinaryWriter w, MySqlCommand cmd, byte done, bool schemaOnly = false)
        {
            using var reader = cmd.ExecuteReader();
            do
            {
                if (reader.FieldCount == 0) continue;
                var schema = reader.GetColumnSchema();
                Table(w, schema.Select(ColumnMeta).ToList(), schemaOnly ? new object[0][] : Rows(reader), done, schemaOnly ? schema : null);
            } while (reader.NextResult());
            return reader.RecordsAffected;
        }

        static IEnumerable<object[]> Rows(DbDataReader reader)
        {
            while (reader.Read())
            {
                var values = new object[reader.FieldCount];
                reader.GetValues(values);
                yield return values;
            }
        }

        static Meta ColumnMeta(DbColumn c)
        {
            bool nullable = c.AllowDBNull != false;
            if (c.DataTypeName == "DATE") return new Meta(c.ColumnName, DATEN, 3, Null: nullable);
            if (c.DataTypeName == "BIT" && c.ColumnSize == 1) return new Meta(c.ColumnName, BITN, 1, Null: nullable);
            if (c.DataType == typeof(decimal))
                return new Meta(c.ColumnName, DECIMALN, 17, (byte)Math.Min(c.NumericPrecision ?? 38, 38), (byte)Math.Min(c.NumericScale ?? 0, 28), nullable);
            if (ClrTypes.TryGetValue(c.DataType, out var f)) return new Meta(c.ColumnName, f.Type, f.Len, Null: nullable);
            int size = c.ColumnSize ?? 0;
            // Every column not matched above goes back as nvarchar, so a varchar, char or text
            // column reaches SqlClient as nvarchar, where SQL Server would report the column's own
            // type.
            return new Meta(c.ColumnName, NVARCHAR, size > 0 && size <= 4000 ? size * 2 : 0xFFFF, Null: nullable);
        }

        /// <summary>COLMETADATA, for FillSchema TABNAME and COLINFO with the key columns, the rows and their DONE.</summary>
        static void Table(BinaryWriter w, List<Meta> columns, IEnumerable<object[]> rows, byte done, IReadOnlyList<DbColumn> browse = null)
        {
            w.Write((byte)0x81);
            w.Write((ushort)columns.Count);
            foreach (var c in columns)
            {
                w.Write(0);
                w.Write((ushort)(c.Null ? 5 : 4));
                TypeInfo(w, c);
                BVarChar(w, c.Name);
            }
            if (browse != null)
            {
                var tables = browse.Select(c => c.BaseTableName).Where(t => !string.IsNullOrEmpty(t)).Distinct().ToList();
                Token(w, 0xA4, b => tables.ForEach(t => { b.Write((byte)1); b.Write((ushort)t.Length); b.Write(t.ToCharArray()); }));
                Token(w, 0xA5, b =>
                {
                    for (int i = 0; i < browse.Count; i++)
                    {
                        int table = tables.IndexOf(browse[i].BaseTableName) + 1;
                        bool renamed = table > 0 && browse[i].BaseColumnName != browse[i].ColumnName;
                        b.Write((byte)(i + 1));
                        b.Write((byte)table);
                        b.Write((byte)((table == 0 ? 0x04 : 0) | (browse[i].IsKey == true ? 0x08 : 0) | (renamed ? 0x20 : 0)));
                        if (renamed) BVarChar(b, browse[i].BaseColumnName);
                    }
                });
            }
            long count = 0;
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < columns.Count; i++) Value(w, columns[i], row[i]);
                count++;
            }
            Done(w, done, 0x11, 0xC1, count);
        }

        static Meta ReadTypeInfo(BinaryReader r, string name)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case INTN: case BITN: case FLTN: case DATETIMN:
                    return new Meta(name, type, r.ReadByte());
                case DECIMALN: case NUMERICN:
                    r.ReadByte();
                    return new Meta(name, DECIMALN, 17, r.ReadByte(), r.ReadByte());
                case DATEN:
                    return new Meta(name, type, 3);
                case NVARCHAR: case NCHAR: case BIGVARCHR: case BIGCHAR:
                    var meta = new Meta(name, type, r.ReadUInt16());
                    r.ReadBytes(5);
                    return meta;
                default:
                    throw new NotSupportedException("The SQL Server stand-in does not take parameters of TDS type 0x" + type.ToString("X2") + ".");
            }
        }

        static object ReadValue(BinaryReader r, Meta m)
        {
            if (IsText(m.Type))
            {
                byte[] bytes;
                if (m.Len == 0xFFFF)
                {
                    if (r.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
                    var chunks = new MemoryStream();
                    for (int n; (n = r.ReadInt32()) > 0;) chunks.Write(r.ReadBytes(n));
                    bytes = chunks.ToArray();
                }
                else
                {
                    int n = r.ReadUInt16();
                    if (n == 0xFFFF) return DBNull.Value;
                    bytes = r.ReadBytes(n);
                }
                return TextEncoding(m.Type).GetString(bytes);
            }
            int length = r.ReadByte();
            if (length == 0) return DBNull.Value;
            switch (m.Type)
            {
                case INTN: return length == 1 ? r.ReadByte() : length == 2 ? r.ReadInt16() : length == 4 ? r.ReadInt32() : (object)r.ReadInt64();
                case BITN: return r.ReadByte() != 0;
                case FLTN: return length == 4 ? r.ReadSingle() : (object)r.ReadDouble();
                case DATETIMN: return new SqlDateTime(r.ReadInt32(), r.ReadInt32()).Value;
                case DATEN: return DateTime.MinValue.AddDays(r.ReadUInt16() | r.ReadByte() << 16);
                default:
                    bool positive = r.ReadByte() == 1;
                    var data = new int[4];
                    for (int i = 0; i < (length - 1) / 4; i++) data[i] = r.ReadInt32();
                    return new SqlDecimal(m.Prec, m.Scale, positive, data).Value;
            }
        }

        static void TypeInfo(BinaryWriter w, Meta m)
        {
            byte fixedType = FixedType(m);
            w.Write(fixedType != 0 ? fixedType : m.Type);
            if (IsText(m.Type))
            {
                w.Write((ushort)m.Len);
                w.Write(Collation);
            }
            else if (fixedType == 0 && m.Type != DATEN) w.Write((byte)m.Len);
            if (m.Type == DECIMALN) w.Write(new byte[] { m.Prec, m.Scale });
        }

        /// <summary>
        /// The fixed-length type that goes for a column that is never NULL, where there is one:
        /// SqlClient reads the values of such a column without a length.
        /// </summary>
        static byte FixedType(Meta m)
        {
            if (m.Null) return 0;
            if (m.Type == INTN) return (byte)(m.Len == 1 ? 0x30 : m.Len == 2 ? 0x34 : m.Len == 4 ? 0x38 : 0x7F);
            if (m.Type == FLTN) return (byte)(m.Len == 4 ? 0x3B : 0x3E);
            return (byte)(m.Type == BITN ? 0x32 : m.Type == DATETIMN ? 0x3D : 0);
        }

        static void Value(BinaryWriter w, Meta m, object v)
        {
            if (v == null || v is DBNull)
            {
                if (m.Len == 0xFFFF) w.Write(ulong.MaxValue);
                else if (IsText(m.Type)) w.Write(ushort.MaxValue);
                else w.Write((byte)0);
                return;
            }
            if (!IsText(m.Type) && FixedType(m) == 0) w.Write((byte)m.Len);
            switch (m.Type)
            {
                case INTN:
                    if (m.Len == 1) w.Write(Convert.ToByte(v));
                    else if (m.Len == 2) w.Write(Convert.ToInt16(v));
                    else if (m.Len == 4) w.Write(Convert.ToInt32(v));
                    else w.Write(Convert.ToInt64(v));
                    break;
                case BITN:
                    w.Write(Convert.ToBoolean(v));
                    break;
                case FLTN:
                    if (m.Len == 4) w.Write(Convert.ToSingle(v));
                    else w.Write(Convert.ToDouble(v));
                    break;
                case DECIMALN:
                    var d = SqlDecimal.ConvertToPrecScale(new SqlDecimal(Convert.ToDecimal(v)), m.Prec, m.Scale);
                    w.Write(d.IsPositive);
                    foreach (int part in d.Data) w.Write(part);
                    break;
                case DATETIMN:
                    var t = new SqlDateTime(Convert.ToDateTime(v));
                    w.Write(t.DayTicks);
                    w.Write(t.TimeTicks);
                    break;
                case DATEN:
                    int days = (Convert.ToDateTime(v).Date - DateTime.MinValue).Days;
                    w.Write((ushort)days);
                    w.Write((byte)(days >> 16));
                    break;
                default:
                    var bytes = TextEncoding(m.Type).GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                    if (m.Len != 0xFFFF) w.Write((ushort)bytes.Length);
                    else
                    {
                        w.Write((long)bytes.Length);
                        if (bytes.Length > 0) w.Write(bytes.Length);
                    }
                    w.Write(bytes);
                    if (m.Len == 0xFFFF) w.Write(0);
                    break;
            }
        }

        static bool IsText(byte type) => type == NVARCHAR || type == NCHAR || type == BIGVARCHR || type == BIGCHAR;

        static Encoding TextEncoding(byte type) => type == BIGVARCHR || type == BIGCHAR ? Ansi : Encoding.Unicode;

        static object Small(object v) => v is DBNull ? v : Convert.ToInt16(v);

        /// <summary>A MariaDB error, or one of the stand-in's own, as a TDS ERROR that SqlClient throws as SqlException.</summary>
        static void Error(BinaryWriter w, Exception ex)
        {
            Token(w, 0xAA, b =>
            {
                // The state is always 1, the class always 16 and the line always 1, and an error
                // not raised by MariaDB takes number 50000. SQL Server sends each error's real
                // number, state, severity and line.
                b.Write(ex is MySqlException m ? m.Number : 50000);
                b.Write((byte)1);
                b.Write((byte)16);
                b.Write((ushort)ex.Message.Length);
                b.Write(ex.Message.ToCharArray());
                BVarChar(b, "SqlServerStandIn");
                BVarChar(b, "");
                b.Write(1);
            });
            Done(w, DONE, 2, 0, 0);
        }

        static void Done(BinaryWriter w, byte token, int status, int command, long count)
        {
            w.Write(token);
            w.Write((ushort)status);
            w.Write((ushort)command);
            w.Write(count);
        }

        static void Token(BinaryWriter w, byte type, Action<BinaryWriter> body)
        {
            var buffer = new MemoryStream();
            body(new BinaryWriter(buffer, Encoding.Unicode));
            w.Write(type);
            w.Write((ushort)buffer.Length);
            w.Write(buffer.ToArray());
        }

        static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(s.ToCharArray());
        }
    }
}
