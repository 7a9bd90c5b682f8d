// SQL Server stand-in, not the real product: SQL Server does not run here and no registry serves it.
// A small TDS 7.4 listener on 127.0.0.1 that speaks what Mono's System.Data.SqlClient sends
// (PRELOGIN without encryption, LOGIN7, SQL batches, RPC sp_executesql, local transactions, the
// reset flag of pooled connections) and hands every statement to PostgreSQL through Npgsql. Each SQL Server database is
// the PostgreSQL database of the same name. It translates only what this project's SQL needs.
// Usage: dotnet SqlServerStandIn.dll <port> "<Npgsql connection string, no Database>" [schema.sql ...]
// The schema files only give back the case of column names, which PostgreSQL folds to lower case.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;
using NpgsqlTypes;

static class Program
{
    internal static string PgBase;
    static readonly ConcurrentDictionary<string, string> Names = new ConcurrentDictionary<string, string>();
    static readonly Regex Ident = new Regex(@"[A-Za-z_][A-Za-z0-9_]*");

    static void Main(string[] args)
    {
        int port = int.Parse(args[0]);
        PgBase = args[1];
        for (int i = 2; i < args.Length; i++) Learn(File.ReadAllText(args[i]));
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
        }
    }

    internal static void Learn(string sql)
    {
        foreach (Match m in Ident.Matches(sql)) Names.TryAdd(m.Value.ToLowerInvariant(), m.Value);
    }

    // SQL Server keeps the case the query or the schema wrote a column in.
    internal static string ColumnName(string name, string sql)
    {
        if (name == "?column?") return "";
        foreach (Match m in Ident.Matches(sql))
            if (string.Equals(m.Value, name, StringComparison.OrdinalIgnoreCase)) return m.Value;
        string known;
        return Names.TryGetValue(name.ToLowerInvariant(), out known) ? known : name;
    }

    static readonly Regex Literal = new Regex(@"('(?:[^']|'')*')|([^']+)", RegexOptions.Singleline);
    static readonly Regex Top = new Regex(@"^\s*SELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
    static readonly Regex Insert = new Regex(@"\bINSERT\s+(?!INTO\b)(?=[A-Za-z_])", RegexOptions.IgnoreCase);
    static readonly Regex NewId = new Regex(@"\bNEWID\s*\(\s*\)", RegexOptions.IgnoreCase);
    static readonly Regex Ddl = new Regex(@"^\s*(CREATE|ALTER)\s+TABLE\b", RegexOptions.IgnoreCase | RegexOptions.Multiline);
    static readonly string[][] Types =
    {
        new[] { @"\bNVARCHAR\s*\(\s*MAX\s*\)", "text" }, new[] { @"\bNVARCHAR\b", "varchar" },
        new[] { @"\bUNIQUEIDENTIFIER\b", "uuid" }, new[] { @"\bDATETIME\b", "timestamp" },
        new[] { @"\bFLOAT\b", "double precision" },
    };

    // T-SQL to PostgreSQL, outside string literals only.
    internal static string Translate(string sql)
    {
        // Only a leading SELECT TOP n, INSERT without INTO and NEWID() are rewritten, plus five
        // column types when the batch holds CREATE or ALTER TABLE. Any other T-SQL reaches
        // PostgreSQL unchanged, and SQL Server forms such as TOP (n) or a TOP inside a subquery
        // fail here although SQL Server accepts them.
        bool ddl = Ddl.IsMatch(sql);
        if (ddl) Learn(sql);
        string limit = null;
        Match top = Top.Match(sql);
        if (top.Success)
        {
            limit = top.Groups[1].Value;
            sql = "SELECT " + sql.Substring(top.Length);
        }
        sql = Literal.Replace(sql, m =>
        {
            if (m.Groups[1].Success) return m.Value;
            string s = NewId.Replace(Insert.Replace(m.Value, "INSERT INTO "), "gen_random_uuid()");
            if (ddl)
                foreach (string[] t in Types) s = Regex.Replace(s, t[0], t[1], RegexOptions.IgnoreCase);
            return s;
        });
        // LIMIT is appended to the end of the whole batch, so TOP is only right for a batch of one
        // statement.
        if (limit != null) sql = sql.TrimEnd(' ', '\t', '\r', '\n', ';') + " LIMIT " + limit;
        return sql;
    }
}

class Session
{
    const byte DoneToken = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    const ushort More = 0x01, Error = 0x02, Count = 0x10;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly Regex Use = new Regex(@"^\s*use\s+\[?([^\]\s;]+)\]?\s*;?\s*$", RegexOptions.IgnoreCase);

    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly MemoryStream output = new MemoryStream();
    int packetSize = 4096;
    string loginDb = "master";
    string db;
    NpgsqlConnection pg;
    NpgsqlTransaction tx;

    public Session(TcpClient client)
    {
        this.client = client;
        client.NoDelay = true;
        stream = client.GetStream();
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                int type, status;
                byte[] msg = Read(out type, out status);
                if (msg == null) break;
                // On the reset flag of a pooled connection, only the open transaction and the
                // current database are undone here, whereas SQL Server also resets the rest of the
                // session state.
                if ((status & 0x18) != 0 && tx != null) { tx.Rollback(); tx = null; }
                if ((status & 0x18) != 0 && db != loginDb) Open(loginDb);
                switch (type)
                {
                    case 0x12: PreLogin(); break;
                    case 0x10: Login(msg); break;
                    case 0x01:
                        int start = AllHeaders(msg);
                        Execute(Encoding.Unicode.GetString(msg, start, msg.Length - start), new List<NpgsqlParameter>(), false);
                        break;
                    case 0x03: Rpc(msg); break;
                    // Attention is acknowledged at once and nothing is cancelled, because each
                    // message has been executed to its end before the next one is read. SQL Server
                    // instead stops the running batch.
                    case 0x06: Done(DoneToken, 0x20, 0); Flush(); break;
                    case 0x0E: Transaction(msg); break;
                    default: Fail("TDS message type " + type + " is not supported", false); break;
                }
            }
        }
        catch (IOException) { }
        finally
        {
            if (pg != null) pg.Dispose();
            client.Close();
        }
    }

    byte[] Read(out int type, out int status)
    {
        MemoryStream msg = new MemoryStream();
        byte[] header = new byte[8];
        type = status = 0;
        int first = -1;
        do
        {
            if (!ReadFully(header, 8)) return null;
            type = header[0];
            if (first < 0) first = header[1];
            int length = (header[2] << 8) | header[3];
            byte[] body = new byte[length - 8];
            if (!ReadFully(body, body.Length)) return null;
            msg.Write(body, 0, body.Length);
        } while ((header[1] & 0x01) == 0);
        status = first;
        return msg.ToArray();
    }

    bool ReadFully(byte[] buffer, int count)
    {
        int done = 0;
        while (done < count)
        {
            int n = stream.Read(buffer, done, count - done);
            if (n == 0) return false;
            done += n;
        }
        return true;
    }

    static int AllHeaders(byte[] msg)
    {
        return msg.Length >= 4 ? BitConverter.ToInt32(msg, 0) : 0;
    }

    void Flush()
    {
        byte[] data = output.ToArray();
        output.SetLength(0);
        int max = packetSize - 8, offset = 0;
        byte id = 1;
        MemoryStream packets = new MemoryStream();
        do
        {
            int n = Math.Min(max, data.Length - offset);
            bool last = offset + n >= data.Length;
            byte[] header = { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)((n + 8) & 0xFF), 0, 0, id++, 0 };
            packets.Write(header, 0, 8);
            packets.Write(data, offset, n);
            offset += n;
        } while (offset < data.Length);
        packets.WriteTo(stream);
    }

    void B(params byte[] bytes) { output.Write(bytes, 0, bytes.Length); }
    void U16(int v) { B((byte)v, (byte)(v >> 8)); }
    void I32(long v) { B((byte)v, (byte)(v >> 8), (byte)(v >> 16), (byte)(v >> 24)); }
    void I64(long v) { I32(v); I32(v >> 32); }
    void BVarchar(string s) { B((byte)s.Length); B(Encoding.Unicode.GetBytes(s)); }
    void UsVarchar(string s) { U16(s.Length); B(Encoding.Unicode.GetBytes(s)); }

    void PreLogin()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, terminator.
        byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            B((byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length);
            offset += options[i].Length;
        }
        B(0xFF);
        foreach (byte[] o in options) B(o);
        Flush();
    }

    void Login(byte[] msg)
    {
        // The user name and password in the login are never read, so any login opens the database.
        // SQL Server checks them.
        packetSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(msg, 8)));
        int dbOffset = BitConverter.ToUInt16(msg, 68), dbLength = BitConverter.ToUInt16(msg, 70);
        if (dbLength > 0) loginDb = Encoding.Unicode.GetString(msg, dbOffset, dbLength * 2);
        try { Open(loginDb); }
        catch (Exception e)
        {
            Fail("Cannot open database \"" + loginDb + "\" requested by the login. " + e.Message, false);
            return;
        }
        EnvChange(1, loginDb, "master");
        B(0xE3);
        U16(3 + Collation.Length);
        B(7, (byte)Collation.Length);
        B(Collation);
        B(0);
        EnvChange(4, packetSize.ToString(), "4096");
        byte[] name = Encoding.Unicode.GetBytes("SQL Server stand-in");
        B(0xAD);
        U16(1 + 4 + 1 + name.Length + 4);
        B(1, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2));
        B(name);
        B(15, 0, 0x07, 0xD0);
        Done(DoneToken, 0, 0);
        Flush();
    }

    void Open(string name)
    {
        NpgsqlConnectionStringBuilder cs = new NpgsqlConnectionStringBuilder(Program.PgBase) { Database = name, Options = "-c DateStyle=ISO,DMY" };
        NpgsqlConnection next = new NpgsqlConnection(cs.ConnectionString);
        next.Open();
        if (pg != null) pg.Dispose();
        pg = next;
        tx = null;
        db = name;
    }

    void EnvChange(byte type, string value, string old)
    {
        B(0xE3);
        U16(1 + 1 + value.Length * 2 + 1 + old.Length * 2);
        B(type);
        BVarchar(value);
        BVarchar(old);
    }

    // Transaction manager request: begin (5), commit (7) or rollback (8) of a local transaction,
    // answered with the ENVCHANGE (8, 9 or 10) that carries its 8-byte descriptor.
    void Transaction(byte[] msg)
    {
        int request = BitConverter.ToUInt16(msg, AllHeaders(msg));
        // Every transaction gets the same descriptor, whereas SQL Server gives each transaction
        // its own.
        byte[] descriptor = BitConverter.GetBytes(1L), none = new byte[0];
        if (request == 5) tx = pg.BeginTransaction();
        else if (request == 7 && tx != null) tx.Commit();
        else if (request == 8 && tx != null) tx.Rollback();
        else { Fail("Transaction request " + request + " is not supported", false); return; }
        if (request != 5) tx = null;
        byte[] now = request == 5 ? descriptor : none, old = request == 5 ? none : descriptor;
        B(0xE3);
        U16(3 + now.Length + old.Length);
        B(request == 5 ? (byte)8 : (byte)(request + 2), (byte)now.Length);
        B(now);
        B((byte)old.Length);
        B(old);
        Done(DoneToken, 0, 0);
        Flush();
    }

    void Done(byte token, ushort status, long rows)
    {
        B(token);
        U16(status);
        U16(0xC1);
        I64(rows);
    }

    void Fail(string message, bool rpc)
    {
        output.SetLength(0);
        Console.Error.WriteLine("error: " + message);
        byte[] server = Encoding.Unicode.GetBytes("standin");
        B(0xAA);
        // Every error carries the same number, state and class, with PostgreSQL's message text.
        // SQL Server sends its own number and wording for each error, so identifiers appear folded
        // to lower case here.
        U16(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length + 1 + 4);
        I32(50000);
        B(1, 16);
        UsVarchar(message);
        B((byte)(server.Length / 2));
        B(server);
        B(0);
        I32(1);
        Done(rpc ? DoneProc : DoneToken, Error, 0);
        Flush();
    }

    void Execute(string sql, List<NpgsqlParameter> parameters, bool rpc)
    {
        // A database switch happens only when the whole batch is a single USE statement. A USE
        // followed by other statements is handed to PostgreSQL, while SQL Server would switch.
        Match use = Use.Match(sql);
        if (use.Success)
        {
            string old = db;
            try { Open(use.Groups[1].Value); }
            catch (Exception) { Fail("Database '" + use.Groups[1].Value + "' does not exist.", rpc); return; }
            EnvChange(1, db, old);
            Done(rpc ? DoneProc : DoneToken, 0, 0);
            Flush();
            return;
        }
        try
        {
            // Inside a transaction a failing statement is undone alone, as in SQL Server.
            if (tx != null) tx.Save("statement");
            using (NpgsqlCommand cmd = new NpgsqlCommand(Program.Translate(sql), pg))
            {
                cmd.Parameters.AddRange(parameters.ToArray());
                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0) Result(reader, sql, rpc);
                    } while (reader.NextResult());
                    long affected = Math.Max(0, reader.RecordsAffected);
                    if (rpc)
                    {
                        B(0x79);
                        I32(0);
                    }
                    Done(rpc ? DoneProc : DoneToken, Count, affected);
                }
            }
            if (tx != null) tx.Release("statement");
            Flush();
        }
        catch (Exception e) when (e is NpgsqlException || e is InvalidOperationException || e is NotSupportedException)
        {
            Console.Error.WriteLine("failed: " + sql);
            if (tx != null) tx.Rollback("statement");
            PostgresException pe = e as PostgresException;
            Fail(pe != null ? pe.MessageText : e.Message, rpc);
        }
    }

    enum Kind { Bit, Int, BigInt, Float, DateTime, Guid, Text }

    void Result(NpgsqlDataReader reader, string sql, bool rpc)
    {
        int n = reader.FieldCount;
        Kind[] kinds = new Kind[n];
        B(0x81);
        U16(n);
        for (int i = 0; i < n; i++)
        {
            Type t = reader.GetFieldType(i);
            // decimal is sent as float and smallint as int. Every type not listed is sent as
            // nvarchar(max) text in invariant-culture form, whereas SQL Server keeps decimal,
            // smallint and its other types distinct.
            kinds[i] = t == typeof(bool) ? Kind.Bit : t == typeof(short) || t == typeof(int) ? Kind.Int : t == typeof(long) ? Kind.BigInt
                : t == typeof(float) || t == typeof(double) || t == typeof(decimal) ? Kind.Float : t == typeof(DateTime) ? Kind.DateTime
                : t == typeof(Guid) ? Kind.Guid : Kind.Text;
            I32(0);
            U16(0x01);
            switch (kinds[i])
            {
                case Kind.Bit: B(0x68, 1); break;
                case Kind.Int: B(0x26, 4); break;
                case Kind.BigInt: B(0x26, 8); break;
                case Kind.Float: B(0x6D, 8); break;
                case Kind.DateTime: B(0x6F, 8); break;
                case Kind.Guid: B(0x24, 16); break;
                default: B(0xE7, 0xFF, 0xFF); B(Collation); break;
            }
            BVarchar(Program.ColumnName(reader.GetName(i), sql));
        }
        long rows = 0;
        while (reader.Read())
        {
            rows++;
            B(0xD1);
            for (int i = 0; i < n; i++)
            {
                bool isNull = reader.IsDBNull(i);
                if (kinds[i] == Kind.Text)
                {
                    if (isNull) { I64(-1); continue; }
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture));
                    I64(text.Length);
                    if (text.Length > 0) { I32(text.Length); B(text); }
                    I32(0);
                    continue;
                }
                if (isNull) { B(0); continue; }
                switch (kinds[i])
                {
                    case Kind.Bit: B(1, (byte)(reader.GetBoolean(i) ? 1 : 0)); break;
                    case Kind.Int: B(4); I32(Convert.ToInt32(reader.GetValue(i))); break;
                    case Kind.BigInt: B(8); I64(reader.GetInt64(i)); break;
                    case Kind.Float: B(8); B(BitConverter.GetBytes(Convert.ToDouble(reader.GetValue(i)))); break;
                    case Kind.Guid: B(16); B(reader.GetGuid(i).ToByteArray()); break;
                    case Kind.DateTime:
                        DateTime d = reader.GetDateTime(i);
                        B(8);
                        I32((d.Date - new DateTime(1900, 1, 1)).Days);
                        I32((long)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                        break;
                }
            }
        }
        Done(rpc ? DoneInProc : DoneToken, (ushort)(More | Count), rows);
    }

    // RPC: only sp_executesql (id 10), with its statement, its declarations and named parameters.
    void Rpc(byte[] msg)
    {
        int p = AllHeaders(msg);
        int nameLength = BitConverter.ToUInt16(msg, p);
        p += 2;
        string proc;
        if (nameLength == 0xFFFF) { proc = BitConverter.ToUInt16(msg, p) == 10 ? "sp_executesql" : "proc " + BitConverter.ToUInt16(msg, p); p += 2; }
        else { proc = Encoding.Unicode.GetString(msg, p, nameLength * 2); p += nameLength * 2; }
        p += 2;
        List<string> names = new List<string>();
        List<object> values = new List<object>();
        try
        {
            while (p < msg.Length)
            {
                int len = msg[p++];
                names.Add(Encoding.Unicode.GetString(msg, p, len * 2));
                p += len * 2 + 1;
                values.Add(Value(msg, ref p));
            }
        }
        catch (NotSupportedException e) { Fail(e.Message, true); return; }
        if (!proc.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count < 1)
        {
            Fail("Stored procedure '" + proc + "' is not supported", true);
            return;
        }
        List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
        // The first value (the statement) is read separately and the second (the declaration
        // string) is skipped. Parameter types therefore come from the sent values, not from the
        // declarations as in SQL Server. Strings and nulls go to PostgreSQL as untyped so it
        // infers them.
        for (int i = 2; i < values.Count; i++)
        {
            NpgsqlParameter np = new NpgsqlParameter(names[i].TrimStart('@'), values[i] ?? DBNull.Value);
            if (values[i] == null || values[i] is string) np.NpgsqlDbType = NpgsqlDbType.Unknown;
            parameters.Add(np);
        }
        Execute((string)values[0], parameters, true);
    }

    static object Value(byte[] m, ref int p)
    {
        byte type = m[p++];
        switch (type)
        {
            case 0xE7:
                {
                    int max = BitConverter.ToUInt16(m, p);
                    p += 2 + 5;
                    if (max != 0xFFFF)
                    {
                        int len = BitConverter.ToUInt16(m, p);
                        p += 2;
                        if (len == 0xFFFF) return null;
                        string s = Encoding.Unicode.GetString(m, p, len);
                        p += len;
                        return s;
                    }
                    long total = BitConverter.ToInt64(m, p);
                    p += 8;
                    if (total == -1) return null;
                    MemoryStream plp = new MemoryStream();
                    int chunk;
                    while ((chunk = BitConverter.ToInt32(m, p)) != 0)
                    {
                        plp.Write(m, p + 4, chunk);
                        p += 4 + chunk;
                    }
                    p += 4;
                    return Encoding.Unicode.GetString(plp.ToArray());
                }
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:
                {
                    p++;
                    int len = m[p++];
                    int at = p;
                    p += len;
                    if (len == 0) return null;
                    if (type == 0x68) return m[at] != 0;
                    if (type == 0x24) { byte[] g = new byte[16]; Array.Copy(m, at, g, 0, 16); return new Guid(g); }
                    if (type == 0x6D) return len == 4 ? BitConverter.ToSingle(m, at) : BitConverter.ToDouble(m, at);
                    if (type == 0x6F) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, at)).AddTicks((long)(BitConverter.ToUInt32(m, at + 4) * (TimeSpan.TicksPerSecond / 300.0)));
                    return len == 1 ? m[at] : len == 2 ? BitConverter.ToInt16(m, at) : len == 4 ? BitConverter.ToInt32(m, at) : (object)BitConverter.ToInt64(m, at);
                }
            default:
                throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported");
        }
    }
}
