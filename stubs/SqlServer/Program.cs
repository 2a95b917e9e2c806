// Stand-in for SQL Server: SQL Server can't be had here. A TDS 7.4 server on 127.0.0.1:1433 for
// FreeTDS (ODBC) and SqlClient that hands every statement to MariaDB through System.Data.Odbc and
// the MariaDB driver, rewriting only the T-SQL forms that MariaDB lacks. Credentials are not checked.
using System.Data;
using System.Data.Odbc;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

static class SqlServerStandIn
{
    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new TdsSession(client).Run()) { IsBackground = true }.Start();
        }
    }
}

class TdsSession
{
    const byte DONE = 0xFD, DONEPROC = 0xFE;
    const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly string MariaDb = Environment.GetEnvironmentVariable("MARIADB_ODBC")
        ?? "Driver={MariaDB Unicode};Server=localhost;User=brivibex;Password=brivibex;Option=67108864;InitStmt=SET sql_mode='MSSQL'";

    readonly TcpClient client;
    readonly NetworkStream stream;
    OdbcConnection db;

    public TdsSession(TcpClient client)
    {
        this.client = client;
        stream = client.GetStream();
    }

    public void Run()
    {
        try
        {
            for (var message = ReadMessage(); message.Payload != null; message = ReadMessage())
            {
                // Message types other than these five get no reply at all, so a client waiting on
                // one, such as a transaction manager request, blocks; SQL Server answers them.
                switch (message.Type)
                {
                    case 0x12: Send(PreloginReply()); break;
                    case 0x10: Send(Login(message.Payload)); break;
                    case 0x01: Send(Batch(message.Payload)); break;
                    case 0x03: Send(Rpc(message.Payload)); break;
                    // Only acknowledges the attention; the earlier request has already run to
                    // completion on this thread, whereas SQL Server cancels a running request.
                    case 0x06: Send(new Tokens().Done(DONE, DoneAttention, 0).ToArray()); break;
                }
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            db?.Dispose();
            client.Close();
        }
    }

    (byte Type, byte[] Payload) ReadMessage()
    {
        var payload = new MemoryStream();
        byte type = 0;
        byte[] header = new byte[8];
        do
        {
            if (!ReadExactly(header))
                return (0, null);
            type = header[0];
            byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadExactly(body))
                return (0, null);
            payload.Write(body);
        } while ((header[1] & 0x01) == 0);
        return (type, payload.ToArray());
    }

    bool ReadExactly(byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
            if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                return false;
        return true;
    }

    void Send(byte[] payload)
    {
        const int size = 4096 - 8;
        byte packet = 1;
        for (int offset = 0; offset < payload.Length || offset == 0; offset += size)
        {
            int length = Math.Min(size, payload.Length - offset);
            bool last = offset + length >= payload.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 });
            stream.Write(payload, offset, length);
            if (last)
                break;
        }
    }

    static byte[] PreloginReply()
    {
        // VERSION, ENCRYPTION (2: not supported), INSTOPT, MARS; offsets count from the payload's start
        byte[] data = { 16, 0, 0, 0, 0, 0, 0x02, 0x00, 0x00 };
        var reply = new List<byte>();
        (byte option, int offset, int length)[] options = { (0, 0, 6), (1, 6, 1), (2, 7, 1), (4, 8, 1) };
        int start = options.Length * 5 + 1;
        foreach (var (option, offset, length) in options)
            reply.AddRange(new byte[] { option, (byte)((start + offset) >> 8), (byte)(start + offset), 0, (byte)length });
        reply.Add(0xFF);
        reply.AddRange(data);
        return reply.ToArray();
    }

    byte[] Login(byte[] payload)
    {
        int offset = BitConverter.ToUInt16(payload, 68), length = BitConverter.ToUInt16(payload, 70);
        // With no database named in the login, this falls back to BriviBex, whereas SQL Server
        // uses the login's default database.
        string database = length > 0 ? Encoding.Unicode.GetString(payload, offset, length * 2) : "BriviBex";
        var tokens = new Tokens();
        try
        {
            db = new OdbcConnection(MariaDb + ";Database=" + database);
            db.Open();
        }
        catch (OdbcException e)
        {
            return tokens.Error(e.Message).Done(DONE, DoneError, 0).ToArray();
        }
        tokens.Byte(0xE3).UInt16(8).Byte(7).Byte(5).Write(Collation).Byte(0);
        byte[] name = Encoding.Unicode.GetBytes("SQL Server stand-in");
        tokens.Byte(0xAD).UInt16(1 + 4 + 1 + name.Length + 4).Byte(1).Write(new byte[] { 0x74, 0, 0, 0x04 })
            .Byte((byte)(name.Length / 2)).Write(name).Write(new byte[] { 16, 0, 0, 0 });
        return tokens.Done(DONE, 0, 0).ToArray();
    }

    byte[] Batch(byte[] payload)
    {
        int headers = BitConverter.ToInt32(payload, 0);
        string sql = Encoding.Unicode.GetString(payload, headers, payload.Length - headers);
        var tokens = new Tokens();
        Execute(tokens, sql, new List<string>());
        return tokens.Done(DONE, tokens.Failed ? DoneError : (ushort)0, 0).ToArray();
    }

    byte[] Rpc(byte[] payload)
    {
        var reader = new TdsReader(payload);
        reader.Position = BitConverter.ToInt32(payload, 0);
        int nameLength = reader.UInt16();
        // Only procedure ID 10 is treated specially below; any other numeric ID becomes a CALL of
        // "#n", whereas SQL Server runs its built-in procedure for that ID.
        string procedure = nameLength == 0xFFFF ? "#" + reader.UInt16() : reader.Unicode(nameLength);
        reader.UInt16();
        var values = new List<string>();
        var tables = new List<(string Name, List<string[]> Rows)>();
        while (reader.Position < payload.Length)
        {
            // The parameter name is used only for table values and the status byte is dropped.
            // Scalar values are therefore passed by position and output parameters never come
            // back, whereas SQL Server binds named parameters by name and returns output values.
            string name = reader.Unicode(reader.Byte());
            reader.Byte();
            var type = reader.TypeInfo();
            if (type.Type == 0xF3)
                tables.Add((name.TrimStart('@'), reader.TableValue()));
            else
                values.Add(reader.Value(type));
        }

        var tokens = new Tokens();
        if (procedure == "#10") // sp_executesql: statement, declarations, then one value per @Pn marker
        {
            var ordered = new List<string>();
            string sql = Regex.Replace(values[0], @"@P(\d+)", m => { ordered.Add(values[1 + int.Parse(m.Groups[1].Value)]); return "?"; });
            Execute(tokens, sql, ordered);
        }
        else
        {
            procedure = Regex.Replace(procedure, @"^(\[?dbo\]?\.)", "", RegexOptions.IgnoreCase);
            // Table-valued rows are written into a real table named after the parameter, replacing
            // its contents, whereas SQL Server passes a read-only table variable and changes no
            // table.
            foreach (var (table, rows) in tables)
            {
                Execute(tokens, "DELETE FROM " + table, new List<string>(), false);
                foreach (string[] row in rows)
                    Execute(tokens, "INSERT INTO " + table + " VALUES (" + string.Join(",", row.Select(v => "?")) + ")", row.ToList(), false);
            }
            if (!tokens.Failed)
                Execute(tokens, "CALL " + procedure + "(" + string.Join(",", values.Select(v => "?")) + ")", values);
        }
        // The return status is 1 after any error and 0 otherwise, not the procedure's own RETURN
        // value as SQL Server sends it.
        return tokens.ReturnStatus(tokens.Failed ? 1 : 0).Done(DONEPROC, tokens.Failed ? DoneError : (ushort)0, 0).ToArray();
    }

    static readonly Regex CreationDates = new Regex(
        @"SELECT SUBSTRING\(\(SELECT distinct cast\( REPLACE\(CONVERT\(NVARCHAR, (\w+), 106\), ' ', '-'\) as varchar\) \+ ',' FROM (\w+) where (.+?) FOR XML PATH\(''\)\),0,(\d+)\)",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    static readonly Regex Exec = new Regex(@"^\s*exec(?:ute)?\s+(?:\[?dbo\]?\.)?([\w\]\[]+)\s*(.*?)[\s;]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    // T-SQL forms that MariaDB lacks, into MariaDB's forms with the same result
    static string Rewrite(string sql)
    {
        sql = CreationDates.Replace(sql, m => "SELECT SUBSTRING(GROUP_CONCAT(DISTINCT DATE_FORMAT(" + m.Groups[1].Value + ", '%d-%b-%Y'), ',' SEPARATOR ''), 1, "
            + (long.Parse(m.Groups[4].Value) - 1) + ") FROM " + m.Groups[2].Value + " WHERE " + m.Groups[3].Value);
        return Exec.Replace(sql, m => "CALL " + m.Groups[1].Value + "(" + m.Groups[2].Value + ")");
    }

    void Execute(Tokens tokens, string sql, List<string> values, bool results = true)
    {
        if (tokens.Failed)
            return;
        sql = Rewrite(sql);
        Console.Error.WriteLine("[sql] " + sql.Trim() + (values.Count > 0 ? "  <= " + string.Join(" | ", values) : ""));
        try
        {
            using var command = new OdbcCommand(sql, db) { CommandTimeout = 0 };
            foreach (string value in values)
                command.Parameters.Add(new OdbcParameter { OdbcType = OdbcType.NVarChar, Value = (object)value ?? DBNull.Value });
            using var reader = command.ExecuteReader();
            do
            {
                if (!results)
                    continue;
                if (reader.FieldCount == 0)
                {
                    tokens.Done(DONE, DoneMore | DoneCount, Math.Max(0, reader.RecordsAffected));
                    continue;
                }
                tokens.Columns(Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray());
                long count = 0;
                while (reader.Read())
                {
                    tokens.Row(Enumerable.Range(0, reader.FieldCount).Select(i => Text(reader.IsDBNull(i) ? null : reader.GetValue(i))).ToArray());
                    count++;
                }
                tokens.Done(DONE, DoneMore | DoneCount, count);
            } while (reader.NextResult());
        }
        catch (OdbcException e)
        {
            Console.Error.WriteLine("[error] " + e.Message);
            tokens.Error(e.Message);
        }
    }

    /// <summary>
    /// Dates go out as text with whole seconds only, where SQL Server would send typed date values
    /// with their fractions.
    /// </summary>
    static string Text(object value) => value switch
    {
        null => null,
        DateTime date => date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };

    // Token stream of a reply: every column NVARCHAR(max), values as PLP
    class Tokens
    {
        readonly MemoryStream buffer = new MemoryStream();
        public bool Failed { get; private set; }

        public Tokens Byte(byte value) { buffer.WriteByte(value); return this; }
        public Tokens Write(byte[] value) { buffer.Write(value); return this; }
        public Tokens UInt16(int value) => Write(BitConverter.GetBytes((ushort)value));
        public Tokens Int32(int value) => Write(BitConverter.GetBytes(value));
        public Tokens Int64(long value) => Write(BitConverter.GetBytes(value));
        public byte[] ToArray() => buffer.ToArray();

        public Tokens BVarchar(string text) => Byte((byte)text.Length).Write(Encoding.Unicode.GetBytes(text));

        public Tokens Done(byte token, int status, long count) => Byte(token).UInt16(status).UInt16(0).Int64(count);

        public Tokens ReturnStatus(int status) => Byte(0x79).Int32(status);

        public Tokens Columns(string[] names)
        {
            Byte(0x81).UInt16(names.Length);
            foreach (string name in names)
                Int32(0).UInt16(0x0001).Byte(0xE7).UInt16(0xFFFF).Write(Collation).BVarchar(name);
            return this;
        }

        public Tokens Row(string[] values)
        {
            Byte(0xD1);
            foreach (string value in values)
            {
                if (value == null)
                {
                    Int64(-1);
                    continue;
                }
                byte[] bytes = Encoding.Unicode.GetBytes(value);
                Int64(bytes.Length);
                if (bytes.Length > 0)
                    Int32(bytes.Length).Write(bytes);
                Int32(0);
            }
            return this;
        }

        public Tokens Error(string message)
        {
            Failed = true;
            byte[] text = Encoding.Unicode.GetBytes(message);
            Byte(0xAA).UInt16(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4).Int32(50000).Byte(1).Byte(16)
                .UInt16(message.Length).Write(text).Byte(0).Byte(0).Int32(1);
            return this;
        }
    }

    // Reads the parameters of an RPC request
    class TdsReader
    {
        readonly byte[] data;
        public int Position;

        public TdsReader(byte[] data) { this.data = data; }

        public byte Byte() => data[Position++];
        public ushort UInt16() { Position += 2; return BitConverter.ToUInt16(data, Position - 2); }
        public int Int32() { Position += 4; return BitConverter.ToInt32(data, Position - 4); }
        public string Unicode(int chars) { Position += chars * 2; return Encoding.Unicode.GetString(data, Position - chars * 2, chars * 2); }
        string Bytes(int count, bool unicode)
        {
            Position += count;
            return (unicode ? Encoding.Unicode : Encoding.Latin1).GetString(data, Position - count, count);
        }

        public (byte Type, int MaxLength) TypeInfo()
        {
            byte type = Byte();
            switch (type)
            {
                case 0xE7: case 0xA7: case 0xEF: case 0xAF:
                    int max = UInt16();
                    Position += 5;
                    return (type, max);
                case 0x63: case 0x23:
                    Int32();
                    Position += 5;
                    return (type, -1);
                case 0x26:
                    return (type, Byte());
                case 0xF3:
                    return (type, 0);
                default:
                    // Only these parameter types are read; any other throws NotSupportedException,
                    // whereas SQL Server accepts every TDS type.
                    throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            }
        }

        public string Value((byte Type, int MaxLength) type)
        {
            bool unicode = type.Type == 0xE7 || type.Type == 0xEF || type.Type == 0x63;
            if (type.Type == 0x26)
            {
                int length = Byte();
                Position += length;
                if (length == 0)
                    return null;
                long number = length switch { 1 => data[Position - 1], 2 => BitConverter.ToInt16(data, Position - 2), 4 => BitConverter.ToInt32(data, Position - 4), _ => BitConverter.ToInt64(data, Position - 8) };
                return number.ToString(CultureInfo.InvariantCulture);
            }
            if (type.Type == 0x63 || type.Type == 0x23)
            {
                int length = Int32();
                return length < 0 ? null : Bytes(length, unicode);
            }
            if (type.MaxLength == 0xFFFF) // PLP: total length, chunks, zero terminator
            {
                long total = BitConverter.ToInt64(data, Position);
                Position += 8;
                if (total == -1)
                    return null;
                var text = new StringBuilder();
                for (int chunk = Int32(); chunk > 0; chunk = Int32())
                    text.Append(Bytes(chunk, unicode));
                return text.ToString();
            }
            int size = UInt16();
            return size == 0xFFFF ? null : Bytes(size, unicode);
        }

        public List<string[]> TableValue()
        {
            Unicode(Byte()); Unicode(Byte()); Unicode(Byte());
            var rows = new List<string[]>();
            int count = UInt16();
            if (count == 0xFFFF)
                return rows;
            var columns = new (byte, int)[count];
            for (int i = 0; i < count; i++)
            {
                Int32();
                UInt16();
                columns[i] = TypeInfo();
                Unicode(Byte());
            }
            for (byte token = Byte(); token != 0; token = Byte()) // TVP_ORDER_UNIQUE, TVP_COLUMN_ORDERING
                Position += token == 0x10 ? UInt16() * 3 : UInt16() * 2;
            while (Byte() == 0x01)
                rows.Add(columns.Select(Value).ToArray());
            return rows;
        }
    }
}
