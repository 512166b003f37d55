// Stand-in for Microsoft SQL Server (no SQL Server can be had on Linux here).
// A TDS 7.4 server on 127.0.0.1 that accepts any login without TLS and hands the SQL work on to SQLite:
// one SQLite file per SQL Server database in the data folder, created from db/<Database>.sql when missing.
// The T-SQL the project sends is translated by Translator.cs; what it cannot translate is answered with an error.
// Usage: SqlServer --port 1433 --data <folder> --schema <folder of <Database>.sql files>
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        int port = 1433;
        string data = "data", schema = "db";
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            else if (args[i] == "--data") data = args[i + 1];
            else if (args[i] == "--schema") schema = args[i + 1];
        }
        var engine = new Engine(Path.GetFullPath(data), Path.GetFullPath(schema));
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{port}, data in {data}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new TdsSession(client, engine).Run()) { IsBackground = true }.Start();
        }
    }
}

/// <summary>One client connection: TDS packets in, TDS tokens out.</summary>
class TdsSession
{
    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly Engine engine;
    Session session;

    public TdsSession(TcpClient client, Engine engine)
    {
        this.client = client;
        this.engine = engine;
        stream = client.GetStream();
        client.NoDelay = true;
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, status, payload) = ReadMessage();
                if (type < 0) break;
                if ((status & 0x08) != 0) session?.Reset();
                switch (type)
                {
                    case 18: Send(4, PreloginReply()); break;
                    case 16: Send(4, Login(payload)); break;
                    case 1: Send(4, Execute(() => session.ExecuteBatch(BatchText(payload), new Dictionary<string, object>()), false)); break;
                    case 3: Send(4, Rpc(payload)); break;
                    // An attention only gets a DONE_ATTN reply: each batch has already run to
                    // completion before the next message is read, so nothing is cancelled the way
                    // SQL Server would cancel it.
                    case 6: Send(4, Done(0x20, 0, 0)); break;
                    // A transaction manager request gets a bare DONE. No transaction is begun,
                    // committed or rolled back, and no transaction ENVCHANGE is sent, unlike SQL
                    // Server.
                    case 14: Send(4, Done(0, 0, 0)); break;
                    default: Send(4, ErrorTokens("unsupported TDS message type " + type)); break;
                }
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
        finally
        {
            session?.Dispose();
            client.Close();
        }
    }

    (int, int, byte[]) ReadMessage()
    {
        var body = new MemoryStream();
        int type = -1, status = 0;
        while (true)
        {
            var header = new byte[8];
            if (!ReadExact(header)) return (-1, 0, null);
            type = header[0];
            status = header[1];
            int length = (header[2] << 8) | header[3];
            var part = new byte[length - 8];
            if (!ReadExact(part)) return (-1, 0, null);
            body.Write(part);
            if ((status & 0x01) != 0 || type == 6) break;
        }
        return (type, status, body.ToArray());
    }

    bool ReadExact(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = stream.Read(buffer, read, buffer.Length - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    void Send(byte type, byte[] data)
    {
        // Replies are cut into 8000-byte packets whatever size the client asked for in its login,
        // and no packet-size ENVCHANGE is sent, while SQL Server uses the negotiated size.
        const int max = 8000 - 8;
        int offset = 0;
        byte packetId = 1;
        do
        {
            int n = Math.Min(max, data.Length - offset);
            var packet = new byte[n + 8];
            packet[0] = type;
            packet[1] = (byte)(offset + n >= data.Length ? 1 : 0);
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            packet[6] = packetId++;
            Array.Copy(data, offset, packet, 8, n);
            stream.Write(packet);
            offset += n;
        } while (offset < data.Length);
    }

    static byte[] PreloginReply()
    {
        // options: VERSION, ENCRYPTION (NOT_SUP), INSTOPT, THREADID (empty), MARS, terminator
        var w = new MemoryStream();
        byte[] version = { 16, 0, 0x10, 0x00, 0, 0 }, encryption = { 2 }, instopt = { 0 }, mars = { 0 };
        var options = new (byte, byte[])[] { (0, version), (1, encryption), (2, instopt), (3, Array.Empty<byte>()), (4, mars) };
        int offset = options.Length * 5 + 1;
        foreach (var (token, value) in options)
        {
            w.WriteByte(token);
            w.WriteByte((byte)(offset >> 8)); w.WriteByte((byte)offset);
            w.WriteByte(0); w.WriteByte((byte)value.Length);
            offset += value.Length;
        }
        w.WriteByte(0xFF);
        foreach (var (_, value) in options) w.Write(value);
        return w.ToArray();
    }

    byte[] Login(byte[] p)
    {
        int ibDatabase = BitConverter.ToUInt16(p, 68), cchDatabase = BitConverter.ToUInt16(p, 70);
        string database = Encoding.Unicode.GetString(p, ibDatabase, cchDatabase * 2);
        var w = new TokenWriter();
        try
        {
            // An empty database name opens master, where SQL Server opens the login's default
            // database.
            session = engine.Open(database.Length > 0 ? database : "master");
        }
        catch (Exception e)
        {
            return ErrorTokens(e.Message);
        }
        // ENVCHANGE database, ENVCHANGE collation, LOGINACK, DONE
        w.EnvChange(1, session.Database, "master");
        w.Byte(0xE3); w.UShort(8); w.Byte(7); w.Byte(5); w.Bytes(TokenWriter.Collation); w.Byte(0);
        var name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
        w.Byte(0xAD); w.UShort((ushort)(1 + 4 + 1 + name.Length + 4));
        w.Byte(1); w.Bytes(new byte[] { 0x74, 0, 0, 4 }); w.Byte((byte)(name.Length / 2)); w.Bytes(name); w.Bytes(new byte[] { 16, 0, 0, 0 });
        w.Done(0xFD, 0, 0, 0);
        return w.ToArray();
    }

    static string BatchText(byte[] p)
    {
        int headers = BitConverter.ToInt32(p, 0);
        return Encoding.Unicode.GetString(p, headers, p.Length - headers);
    }

    byte[] Rpc(byte[] p)
    {
        return Execute(() =>
        {
            var r = new TdsReader(p, BitConverter.ToInt32(p, 0));
            ushort nameLength = r.UShort();
            string procedure = nameLength == 0xFFFF ? "#" + r.UShort() : r.Unicode(nameLength);
            r.UShort(); // option flags
            var parameters = new List<(string, object)>();
            while (!r.End)
            {
                string name = r.Unicode(r.Byte());
                // Status flags are skipped, so output parameters never come back; SQL Server
                // returns them in RETURNVALUE tokens.
                r.Byte(); // status flags
                parameters.Add((name, r.TypedValue()));
            }
            if (procedure == "#10") // sp_executesql: statement, declarations, values
            {
                var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var (n, v) in parameters.Skip(2)) values[n] = v;
                return session.ExecuteBatch((string)parameters[0].Item2, values);
            }
            // Only sp_executesql is served among the numbered procedures. sp_prepare, sp_execute,
            // sp_prepexec and the others are refused here, while SQL Server runs them.
            if (procedure.StartsWith('#')) throw new TSqlException("unsupported RPC procedure id " + procedure.Substring(1));
            return session.ExecuteProcedure(procedure, parameters.ToDictionary(x => x.Item1, x => x.Item2, StringComparer.OrdinalIgnoreCase));
        }, true);
    }

    byte[] Execute(Func<List<Result>> run, bool rpc)
    {
        var w = new TokenWriter();
        List<Result> results;
        try
        {
            // Results are gathered before anything is written, so an error in a later statement
            // discards the result sets of earlier ones, which SQL Server would already have sent.
            results = run();
        }
        catch (Exception e)
        {
            Console.WriteLine("error: " + e.Message);
            return ErrorTokens(e.Message, rpc);
        }
        for (int i = 0; i < results.Count; i++)
        {
            bool last = !rpc && i == results.Count - 1;
            w.Result(results[i], rpc ? (byte)0xFF : (byte)0xFD, last);
        }
        if (rpc)
        {
            // The return status is always 0 here, while SQL Server sends the procedure's RETURN
            // value.
            w.Byte(0x79); w.Int(0);
            w.Done(0xFE, 0, 0xE0, 0);
        }
        else if (results.Count == 0) w.Done(0xFD, 0, 0, 0);
        return w.ToArray();
    }

    static byte[] ErrorTokens(string message, bool rpc = false)
    {
        var w = new TokenWriter();
        var text = Encoding.Unicode.GetBytes(message);
        var server = Encoding.Unicode.GetBytes("standin");
        w.Byte(0xAA);
        w.UShort((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
        w.Int(50000); w.Byte(1); w.Byte(16);
        w.UShort((ushort)(text.Length / 2)); w.Bytes(text);
        w.Byte((byte)(server.Length / 2)); w.Bytes(server);
        w.Byte(0); w.Int(1);
        w.Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0);
        return w.ToArray();
    }

    static byte[] Done(ushort status, ushort cmd, long count)
    {
        var w = new TokenWriter();
        w.Done(0xFD, status, cmd, count);
        return w.ToArray();
    }
}

/// <summary>Reads RPC parameter values by their TYPE_INFO.</summary>
class TdsReader(byte[] p, int position)
{
    int pos = position;
    public bool End => pos >= p.Length;
    public byte Byte() => p[pos++];
    public ushort UShort() { var v = BitConverter.ToUInt16(p, pos); pos += 2; return v; }
    public int Int() { var v = BitConverter.ToInt32(p, pos); pos += 4; return v; }
    public string Unicode(int chars) { var s = Encoding.Unicode.GetString(p, pos, chars * 2); pos += chars * 2; return s; }
    byte[] Take(int n) { var b = p.AsSpan(pos, n).ToArray(); pos += n; return b; }

    byte[] Plp()
    {
        ulong total = BitConverter.ToUInt64(p, pos); pos += 8;
        if (total == ulong.MaxValue) return null;
        var m = new MemoryStream();
        for (int n = Int(); n != 0; n = Int()) m.Write(Take(n));
        return m.ToArray();
    }

    static DateTime FromDays(int days) => new DateTime(1900, 1, 1).AddDays(days);

    public object TypedValue()
    {
        byte type = Byte();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24: // INTN BITN FLTN DATETIMN MONEYN GUID
            {
                Byte();
                int n = Byte();
                if (n == 0) return null;
                var b = Take(n);
                return type switch
                {
                    0x26 => n switch { 1 => (long)b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) },
                    0x68 => b[0] != 0 ? 1L : 0L,
                    0x6D => n == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
                    0x6F => n == 4 ? FromDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b, 2))
                                   : FromDays(BitConverter.ToInt32(b)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) * 10 / 3.0)),
                    0x6E => (n == 4 ? BitConverter.ToInt32(b) : ((long)BitConverter.ToInt32(b) << 32) | BitConverter.ToUInt32(b, 4)) / 10000.0,
                    _ => new Guid(b).ToString(),
                };
            }
            case 0x6A: case 0x6C: // DECIMALN NUMERICN
            {
                Byte(); Byte(); int scale = Byte();
                int n = Byte();
                if (n == 0) return null;
                var b = Take(n);
                var value = new System.Numerics.BigInteger(b.AsSpan(1), isUnsigned: true);
                // Decimal and numeric parameters become doubles, so digits beyond double precision
                // are lost, whereas SQL Server keeps them exact.
                double d = (double)value / Math.Pow(10, scale);
                return b[0] == 1 ? d : -d;
            }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD: // NVARCHAR NCHAR VARCHAR CHAR VARBINARY BINARY
            {
                ushort max = UShort();
                bool text = type != 0xA5 && type != 0xAD;
                if (text) Take(5);
                byte[] b;
                if (max == 0xFFFF) b = Plp();
                else { ushort n = UShort(); b = n == 0xFFFF ? null : Take(n); }
                if (b == null) return null;
                if (!text) return b;
                // Single-byte text is decoded as Latin-1 whatever collation the parameter carries,
                // while SQL Server uses that collation's code page.
                return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
            }
            case 0x63: case 0x23: // NTEXT TEXT
            {
                Int(); Take(5);
                int n = Int();
                if (n == -1) return null;
                var b = Take(n);
                return type == 0x63 ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
            }
            case 0xF1: // XML
            {
                if (Byte() != 0) { Unicode(Byte()); Unicode(Byte()); Unicode(UShort()); }
                var b = Plp();
                if (b == null) return null;
                if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) b = b[2..];
                return Encoding.Unicode.GetString(b);
            }
            case 0x2A: case 0x28: // DATETIME2N DATEN
            {
                int scale = type == 0x2A ? Byte() : 0;
                int n = Byte();
                if (n == 0) return null;
                var b = Take(n);
                int timeLength = n - 3;
                long ticks = 0;
                for (int i = timeLength - 1; i >= 0; i--) ticks = (ticks << 8) | b[i];
                int days = b[timeLength] | (b[timeLength + 1] << 8) | (b[timeLength + 2] << 16);
                return new DateTime(1, 1, 1).AddDays(days).AddTicks(ticks * (long)Math.Pow(10, 7 - scale));
            }
            case 0x38: return (long)Int();
            case 0x7F: { long v = BitConverter.ToInt64(p, pos); pos += 8; return v; }
            case 0x34: return (long)(short)UShort();
            case 0x30: return (long)Byte();
            case 0x32: return Byte() != 0 ? 1L : 0L;
            case 0x3E: { double v = BitConverter.ToDouble(p, pos); pos += 8; return v; }
            default: throw new TSqlException($"unsupported parameter type 0x{type:X2}");
        }
    }
}

/// <summary>Writes the reply tokens: COLMETADATA, ROW, DONE, ENVCHANGE.</summary>
class TokenWriter
{
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly MemoryStream m = new();
    public void Byte(byte b) => m.WriteByte(b);
    public void Bytes(byte[] b) => m.Write(b);
    public void UShort(ushort v) => m.Write(BitConverter.GetBytes(v));
    public void Int(int v) => m.Write(BitConverter.GetBytes(v));
    public byte[] ToArray() => m.ToArray();

    public void EnvChange(byte type, string now, string before)
    {
        var a = Encoding.Unicode.GetBytes(now);
        var b = Encoding.Unicode.GetBytes(before);
        Byte(0xE3); UShort((ushort)(3 + a.Length + b.Length)); Byte(type);
        Byte((byte)now.Length); Bytes(a); Byte((byte)before.Length); Bytes(b);
    }

    public void Done(byte token, ushort status, ushort cmd, long count)
    {
        Byte(token); UShort(status); UShort(cmd); m.Write(BitConverter.GetBytes(count));
    }

    public void Result(Result r, byte doneToken, bool last)
    {
        ushort more = (ushort)(last ? 0 : 1);
        if (r.Columns == null)
        {
            if (r.Count >= 0) Done(doneToken, (ushort)(more | 0x10), 0xC5, r.Count);
            else Done(doneToken, more, 0, 0);
            return;
        }
        Byte(0x81); UShort((ushort)r.Columns.Count);
        foreach (var c in r.Columns)
        {
            Int(0); UShort(0x0009);
            switch (c.Type)
            {
                case SqlType.Int: Byte(0x26); Byte(4); break;
                case SqlType.BigInt: Byte(0x26); Byte(8); break;
                case SqlType.Float: Byte(0x6D); Byte(8); break;
                case SqlType.Bit: Byte(0x68); Byte(1); break;
                case SqlType.DateTime: Byte(0x6F); Byte(8); break;
                // NUMERIC columns are always described as precision 38, scale 0, and each value is
                // written as a whole number through Convert.ToInt64. SQL Server sends the column's
                // own precision and scale.
                case SqlType.Numeric: Byte(0x6C); Byte(17); Byte(38); Byte(0); break;
                case SqlType.Xml: Byte(0xF1); Byte(0); break;
                default: Byte(0xE7); UShort(c.Long ? (ushort)0xFFFF : (ushort)8000); Bytes(Collation); break;
            }
            var name = Encoding.Unicode.GetBytes(c.Name);
            Byte((byte)c.Name.Length); Bytes(name);
        }
        foreach (var row in r.Rows)
        {
            Byte(0xD1);
            for (int i = 0; i < row.Length; i++) Value(r.Columns[i], row[i]);
        }
        Done(doneToken, (ushort)(more | 0x10), 0xC1, r.Rows.Count);
    }

    void Value(Column c, object v)
    {
        bool isNull = v == null;
        switch (c.Type)
        {
            case SqlType.Int: if (isNull) Byte(0); else { Byte(4); Int(Convert.ToInt32(v)); } break;
            case SqlType.BigInt: if (isNull) Byte(0); else { Byte(8); m.Write(BitConverter.GetBytes(Convert.ToInt64(v))); } break;
            case SqlType.Float: if (isNull) Byte(0); else { Byte(8); m.Write(BitConverter.GetBytes(Convert.ToDouble(v))); } break;
            case SqlType.Bit: if (isNull) Byte(0); else { Byte(1); Byte((byte)(Convert.ToInt64(v) != 0 ? 1 : 0)); } break;
            case SqlType.DateTime:
                if (isNull) Byte(0);
                else
                {
                    var d = (DateTime)v;
                    Byte(8); Int((d.Date - new DateTime(1900, 1, 1)).Days);
                    m.Write(BitConverter.GetBytes((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3)));
                }
                break;
            case SqlType.Numeric:
                if (isNull) Byte(0);
                else
                {
                    long n = Convert.ToInt64(v);
                    Byte(17); Byte((byte)(n >= 0 ? 1 : 0)); m.Write(BitConverter.GetBytes(Math.Abs(n))); m.Write(new byte[8]);
                }
                break;
            default:
                var bytes = isNull ? null : Encoding.Unicode.GetBytes((string)v);
                if (c.Long || c.Type == SqlType.Xml)
                {
                    if (bytes == null) { m.Write(BitConverter.GetBytes(ulong.MaxValue)); break; }
                    m.Write(BitConverter.GetBytes((ulong)bytes.Length));
                    if (bytes.Length > 0) { Int(bytes.Length); Bytes(bytes); }
                    Int(0);
                }
                else if (bytes == null) UShort(0xFFFF);
                else { UShort((ushort)bytes.Length); Bytes(bytes); }
                break;
        }
    }
}
