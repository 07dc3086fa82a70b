// Stand-in for SQL Server (database QUABETIA), for running and testing the portal here where no SQL Server can be had.
// It listens on 127.0.0.1, speaks the part of TDS that Mono's System.Data.SqlClient uses, and hands each statement
// to SQLite in one database file. On a new file it first runs the schema (T-SQL) file.
// Usage: dotnet SqlServer.dll <port> <database file> <schema file>
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

class Program
{
    public static string DbFile;
    // stored procedures of the schema: name -> (parameter names, body)
    public static Dictionary<string, (List<string> Params, string Body)> Procedures = new(StringComparer.OrdinalIgnoreCase);

    static void Main(string[] args)
    {
        int port = int.Parse(args[0]);
        DbFile = Path.GetFullPath(args[1]);
        bool isNew = !File.Exists(DbFile);
        using (var db = Session.OpenDb())
        {
            new SqliteCommand("PRAGMA journal_mode=WAL", db).ExecuteNonQuery();
            foreach (string chunk in Regex.Split(File.ReadAllText(args[2]), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                // CREATE PROCEDURE is kept by the stand-in and run with its parameters when called
                var proc = Regex.Match(chunk, @"^(?:\s*--[^\n]*\n)*\s*CREATE\s+PROC(?:EDURE)?\s+(\w+)(.*?)\bAS\b(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                if (proc.Success)
                    Procedures[proc.Groups[1].Value] = (Regex.Matches(proc.Groups[2].Value, @"@\w+").Select(m => m.Value).ToList(), proc.Groups[3].Value);
                else if (isNew && chunk.Trim().Length > 0)
                    foreach (string statement in Session.Split(chunk))
                        new SqliteCommand(Session.Rewrite(statement), db).ExecuteNonQuery();
            }
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, database {DbFile}");
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
        }
    }
}

class Session
{
    const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
    const ushort MORE = 0x01, ERROR = 0x02, COUNT = 0x10;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    readonly TcpClient client;
    readonly NetworkStream net;
    SqliteConnection db;
    long txDescriptor;
    MemoryStream reply = new();

    public Session(TcpClient client) { this.client = client; net = client.GetStream(); }

    public static SqliteConnection OpenDb()
    {
        var db = new SqliteConnection($"Data Source={Program.DbFile};Foreign Keys=True;Default Timeout=10;Pooling=False");
        db.Open();
        return db;
    }

    public void Run()
    {
        try
        {
            using (db = OpenDb())
                while (true)
                {
                    var (type, status, payload) = ReadMessage();
                    if ((status & 0x08) != 0 && txDescriptor != 0) // reset of a pooled connection
                    {
                        Exec("ROLLBACK");
                        txDescriptor = 0;
                    }
                    switch (type)
                    {
                        case 0x12: PreLogin(); break;
                        case 0x10: Login(payload); break;
                        case 0x01: Batch(payload); break;
                        case 0x03: Rpc(payload); break;
                        case 0x0E: Transaction(payload); break;
                    }
                }
        }
        catch (EndOfStreamException) { }
        catch (IOException) { }
        finally { client.Close(); }
    }

    (byte, byte, byte[]) ReadMessage()
    {
        var payload = new MemoryStream();
        byte type = 0, firstStatus = 0;
        bool first = true;
        while (true)
        {
            byte[] header = ReadExactly(8);
            if (first) { type = header[0]; firstStatus = header[1]; first = false; }
            int length = header[2] << 8 | header[3];
            payload.Write(ReadExactly(length - 8));
            if ((header[1] & 0x01) != 0) return (type, firstStatus, payload.ToArray());
        }
    }

    byte[] ReadExactly(int n)
    {
        var buffer = new byte[n];
        net.ReadExactly(buffer);
        return buffer;
    }

    void Send()
    {
        byte[] data = reply.ToArray();
        reply = new MemoryStream();
        int offset = 0;
        byte packetId = 1;
        do
        {
            int chunk = Math.Min(4096 - 8, data.Length - offset);
            bool last = offset + chunk == data.Length;
            int length = chunk + 8;
            net.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)(length >> 8), (byte)length, 0, 52, packetId++, 0 });
            net.Write(data, offset, chunk);
            offset += chunk;
        } while (offset < data.Length);
    }

    // ---- token writers
    void B(params byte[] b) => reply.Write(b);
    void U16(int v) => B((byte)v, (byte)(v >> 8));
    void I32(int v) => reply.Write(BitConverter.GetBytes(v));
    void I64(long v) => reply.Write(BitConverter.GetBytes(v));
    void BVarChar(string s) { B((byte)s.Length); reply.Write(Encoding.Unicode.GetBytes(s)); }
    void UsVarChar(string s) { U16(s.Length); reply.Write(Encoding.Unicode.GetBytes(s)); }
    void Done(byte token, ushort status, ushort curCmd, long rows) { B(token); U16(status); U16(curCmd); I64(rows); }

    void Message(byte token, int number, byte severity, string text)
    {
        var body = new MemoryStream();
        var saved = reply;
        reply = body;
        I32(number); B(1, severity); UsVarChar(text); BVarChar("SQLSTANDIN"); BVarChar(""); I32(1);
        reply = saved;
        B(token); U16((int)body.Length); reply.Write(body.ToArray());
    }

    void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        B(0xE3); U16(1 + newValue.Length + oldValue.Length); B(type); B(newValue); B(oldValue);
    }

    static byte[] BString(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();

    // ---- PRELOGIN: encryption not supported, so that the client does not start TLS; the reply is one packet
    void PreLogin()
    {
        B(0x00, 0x00, 0x1A, 0x00, 0x06, 0x01, 0x00, 0x20, 0x00, 0x01, 0x02, 0x00, 0x21, 0x00, 0x01,
          0x03, 0x00, 0x22, 0x00, 0x00, 0x04, 0x00, 0x22, 0x00, 0x01, 0xFF,
          0x0F, 0x00, 0x0F, 0xA0, 0x00, 0x00, 0x02, 0x00, 0x00);
        Send();
    }

    // ---- LOGIN7: any user and password; the database must be QUABETIA
    void Login(byte[] p)
    {
        int ib = BitConverter.ToUInt16(p, 68), cch = BitConverter.ToUInt16(p, 70);
        string database = Encoding.Unicode.GetString(p, ib, cch * 2);
        if (!database.Equals("QUABETIA", StringComparison.OrdinalIgnoreCase))
        {
            Message(0xAA, 4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");
            Done(DONE, ERROR, 0, 0);
            Send();
            return;
        }
        EnvChange(1, BString("QUABETIA"), BString("master"));
        EnvChange(7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
        B(0xAD); U16(50); B(0x01, 0x74, 0x00, 0x00, 0x04); BVarChar("Microsoft SQL Server"); B(0x0F, 0x00, 0x07, 0xD0);
        // The packet size is always reported as 4096, and Send always cuts replies at 4096 bytes,
        // whatever size the client asked for in LOGIN7. SQL Server instead agrees to the client's
        // requested size within its limits.
        EnvChange(4, BString("4096"), BString("4096"));
        Done(DONE, 0, 0, 0);
        Send();
    }

    static string Text(byte[] p) => Encoding.Unicode.GetString(p, BitConverter.ToInt32(p, 0), p.Length - BitConverter.ToInt32(p, 0));

    void Batch(byte[] p)
    {
        Run(Split(Text(p)), new Dictionary<string, object>(), false);
        Send();
    }

    // ---- RPC: sp_executesql (statement, declarations, parameters) or a stored procedure called by name
    void Rpc(byte[] p)
    {
        int pos = BitConverter.ToInt32(p, 0);
        string procName = null;
        if (p[pos] == 0xFF && p[pos + 1] == 0xFF) pos += 4; // ProcID 10: sp_executesql
        else
        {
            int len = BitConverter.ToUInt16(p, pos);
            procName = Encoding.Unicode.GetString(p, pos + 2, len * 2);
            pos += 2 + len * 2;
        }
        pos += 2; // option flags
        var values = new List<(string Name, object Value)>();
        while (pos < p.Length)
        {
            string name = Encoding.Unicode.GetString(p, pos + 1, p[pos] * 2);
            pos += 1 + p[pos] * 2 + 1;
            values.Add((name, ReadValue(p, ref pos)));
        }
        var parameters = new Dictionary<string, object>();
        List<string> statements;
        if (procName == null)
        {
            statements = Split((string)values[0].Value);
            foreach (var v in values.Skip(2)) parameters[v.Name] = v.Value;
        }
        else if (Program.Procedures.TryGetValue(procName, out var proc))
        {
            statements = Split(proc.Body);
            for (int i = 0; i < values.Count; i++) parameters[values[i].Name.Length > 0 ? values[i].Name : proc.Params[i]] = values[i].Value;
        }
        else
        {
            Message(0xAA, 2812, 16, $"Could not find stored procedure '{procName}'.");
            Done(DONE, ERROR, 0, 0);
            Send();
            return;
        }
        Run(statements, parameters, true);
        Send();
    }

    static object ReadValue(byte[] p, ref int pos)
    {
        // Only INTN, BITN, NVARCHAR and NTEXT parameters are read. Any other type, such as
        // datetime, uniqueidentifier or decimal, throws NotSupportedException here, whereas SQL
        // Server accepts those parameter types.
        byte type = p[pos++];
        switch (type)
        {
            case 0x26: case 0x68: // INTN, BITN
            {
                pos++;
                int len = p[pos++];
                long v = len switch { 0 => 0, 1 => p[pos], 2 => BitConverter.ToInt16(p, pos), 4 => BitConverter.ToInt32(p, pos), _ => BitConverter.ToInt64(p, pos) };
                pos += len;
                return len == 0 ? null : v;
            }
            case 0xE7: // NVARCHAR, or nvarchar(max) as PLP
            {
                int maxLen = BitConverter.ToUInt16(p, pos);
                pos += 2 + 5;
                if (maxLen != 0xFFFF)
                {
                    int len = BitConverter.ToUInt16(p, pos);
                    pos += 2;
                    if (len == 0xFFFF) return null;
                    pos += len;
                    return Encoding.Unicode.GetString(p, pos - len, len);
                }
                long total = BitConverter.ToInt64(p, pos);
                pos += 8;
                if (total == -1) return null;
                var text = new MemoryStream();
                for (int chunk; (chunk = BitConverter.ToInt32(p, pos)) != 0; pos += chunk) { pos += 4; text.Write(p, pos, chunk); }
                pos += 4;
                return Encoding.Unicode.GetString(text.ToArray());
            }
            case 0x63: // NTEXT
            {
                pos += 4 + 5;
                int len = BitConverter.ToInt32(p, pos);
                pos += 4;
                if (len == -1) return null;
                pos += len;
                return Encoding.Unicode.GetString(p, pos - len, len);
            }
            default:
                throw new NotSupportedException($"parameter type 0x{type:X2}");
        }
    }

    // ---- transaction requests, on this session's own SQLite connection
    void Transaction(byte[] p)
    {
        int request = BitConverter.ToUInt16(p, BitConverter.ToInt32(p, 0));
        byte[] descriptor = new byte[] { 8 }.Concat(BitConverter.GetBytes(txDescriptor)).ToArray();
        if (request == 5)
        {
            Exec("BEGIN");
            txDescriptor = Environment.TickCount64 | 1;
            EnvChange(8, new byte[] { 8 }.Concat(BitConverter.GetBytes(txDescriptor)).ToArray(), new byte[] { 0 });
        }
        else
        {
            // Every request other than begin (5) and commit (7) ends the transaction with
            // ROLLBACK. This includes a save-transaction request, for which SQL Server only sets a
            // savepoint and keeps the transaction open. The isolation level sent with a begin
            // request is also ignored.
            Exec(request == 7 ? "COMMIT" : "ROLLBACK");
            txDescriptor = 0;
            EnvChange((byte)(request == 7 ? 9 : 10), new byte[] { 0 }, descriptor);
        }
        Done(DONE, 0, 0, 0);
        Send();
    }

    void Exec(string sql)
    {
        try { new SqliteCommand(sql, db).ExecuteNonQuery(); }
        catch (SqliteException) { } // no transaction is open: nothing to end
    }

    // ---- statements
    public static List<string> Split(string batch)
    {
        var statements = new List<string>();
        var current = new StringBuilder();
        bool quoted = false;
        foreach (char c in batch)
        {
            if (c == '\'') quoted = !quoted;
            if (c == ';' && !quoted) { statements.Add(current.ToString()); current.Clear(); }
            else current.Append(c);
        }
        statements.Add(current.ToString());
        return statements.Where(s => s.Trim().Length > 0).ToList();
    }

    // The T-SQL rewrites that the portal's SQL and its schema need
    public static string Rewrite(string sql)
    {
        // WITH (NOLOCK) is dropped: SQLite readers don't block writers
        sql = Regex.Replace(sql, @"\bwith\s*\(\s*nolock\s*\)", "", RegexOptions.IgnoreCase);
        // @@identity is the last inserted row's ID
        sql = Regex.Replace(sql, @"@@identity\b", "last_insert_rowid()", RegexOptions.IgnoreCase);
        // SELECT TOP n ... becomes SELECT ... LIMIT n
        var top = Regex.Match(sql, @"^(\s*select\s+)top\s+(\d+)\s+", RegexOptions.IgnoreCase);
        if (top.Success) sql = top.Groups[1].Value + sql.Substring(top.Length) + " LIMIT " + top.Groups[2].Value;
        // schema: an int IDENTITY(1,1) key is SQLite's auto-increment row ID
        sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+(NOT\s+NULL\s+)?PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
        // schema: DEFAULT NEWID() is a new GUID as text, as SQL Server writes it (XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX)
        sql = Regex.Replace(sql, @"\bDEFAULT\s+NEWID\s*\(\s*\)", "DEFAULT (hex(randomblob(4))||'-'||hex(randomblob(2))||'-'||hex(randomblob(2))||'-'||hex(randomblob(2))||'-'||hex(randomblob(6)))", RegexOptions.IgnoreCase);
        return sql;
    }

    void Run(List<string> statements, Dictionary<string, object> parameters, bool rpc)
    {
        byte doneToken = rpc ? DONEINPROC : DONE;
        for (int i = 0; i < statements.Count; i++)
        {
            ushort more = (ushort)(rpc || i < statements.Count - 1 ? MORE : 0);
            string sql = Rewrite(statements[i]);
            string verb = Regex.Match(sql, @"^\s*(\w+)").Groups[1].Value.ToUpperInvariant();
            ushort curCmd = verb switch { "SELECT" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
            // USE QUABETIA; is accepted: this is the only database
            if (verb == "USE" && Regex.IsMatch(sql, @"^\s*use\s+\[?QUABETIA\]?\s*$", RegexOptions.IgnoreCase))
            {
                Done(doneToken, more, 0, 0);
                continue;
            }
            try
            {
                var cmd = new SqliteCommand(sql, db);
                foreach (var p in parameters)
                    if (Regex.IsMatch(sql, Regex.Escape(p.Key) + @"\b", RegexOptions.IgnoreCase))
                        cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                using var reader = cmd.ExecuteReader();
                if (reader.FieldCount > 0)
                {
                    int rows = ResultSet(reader);
                    Done(doneToken, (ushort)(more | COUNT), curCmd, rows);
                }
                else if (curCmd != 0)
                    Done(doneToken, (ushort)(more | COUNT), curCmd, reader.RecordsAffected);
                else
                    Done(doneToken, more, 0, 0);
            }
            catch (Exception e)
            {
                // SQL Server's numbers for the errors that the portal branches on
                int number = (e as SqliteException)?.SqliteExtendedErrorCode switch { 2067 or 1555 => 2627, 787 => 547, _ => 50000 };
                Message(0xAA, number, (byte)(number == 2627 ? 14 : 16), e.Message);
                Done(doneToken, (ushort)(ERROR | (rpc ? MORE : 0)), curCmd, 0);
                // The first failing statement stops the rest of the batch. SQL Server, with
                // XACT_ABORT off, ends only the statement for errors such as 2627 and 547 and runs
                // the statements after it.
                break;
            }
        }
        if (statements.Count == 0 && !rpc) Done(DONE, 0, 0, 0);
        if (rpc)
        {
            // The return status is always 0 and no output parameters are sent back. SQL Server
            // returns the procedure's RETURN value and the values of its OUTPUT parameters.
            B(0x79); I32(0);
            Done(DONEPROC, 0, 0xE0, 0);
        }
    }

    enum Kind { Int, BigInt, Bit, Float, String }

    int ResultSet(SqliteDataReader reader)
    {
        int n = reader.FieldCount;
        var declared = Enumerable.Range(0, n).Select(i => reader.GetDataTypeName(i).ToUpperInvariant()).ToArray();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[n];
            reader.GetValues(row);
            rows.Add(row);
        }
        var kinds = new Kind[n];
        for (int i = 0; i < n; i++)
        {
            string d = declared[i];
            object sample = rows.Select(r => r[i]).FirstOrDefault(v => v is not DBNull);
            // A declared type without INT, BIT, CHAR, TEXT, REAL or FLOA, such as DATETIME, is
            // typed from the first non-null value. Dates stored as text are therefore sent as
            // nvarchar strings, where SQL Server would send a datetime column.
            kinds[i] = d.Contains("BIGINT") ? Kind.BigInt : d.Contains("INT") ? Kind.Int : d.Contains("BIT") ? Kind.Bit
                : d.Contains("CHAR") || d.Contains("TEXT") ? Kind.String : d.Contains("REAL") || d.Contains("FLOA") ? Kind.Float
                : sample is long ? Kind.Int : sample is double ? Kind.Float : Kind.String;
        }
        B(0x81); U16(n);
        for (int i = 0; i < n; i++)
        {
            I32(0); U16(0x09); // nullable: every value goes with a length
            switch (kinds[i])
            {
                case Kind.Int: B(0x26, 4); break;
                case Kind.BigInt: B(0x26, 8); break;
                case Kind.Bit: B(0x68, 1); break;
                case Kind.Float: B(0x6D, 8); break;
                default: B(0xE7, 0xFF, 0xFF); B(Collation); break;
            }
            BVarChar(reader.GetName(i));
        }
        foreach (var row in rows)
        {
            B(0xD1);
            for (int i = 0; i < n; i++)
            {
                object v = row[i];
                if (v is DBNull)
                {
                    if (kinds[i] == Kind.String) I64(-1); else B(0);
                    continue;
                }
                switch (kinds[i])
                {
                    case Kind.Int: B(4); I32(Convert.ToInt32(v)); break;
                    case Kind.BigInt: B(8); I64(Convert.ToInt64(v)); break;
                    case Kind.Bit: B(1, (byte)(Convert.ToInt64(v) != 0 ? 1 : 0)); break;
                    case Kind.Float: B(8); reply.Write(BitConverter.GetBytes(Convert.ToDouble(v))); break;
                    default:
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                        I64(text.Length);
                        if (text.Length > 0) { I32(text.Length); B(text); }
                        I32(0);
                        break;
                }
            }
        }
        return rows.Count;
    }
}
