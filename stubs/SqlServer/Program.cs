// Stand-in for SQL Server, which can't be had on this machine: a small TDS 7.4 server on
// 127.0.0.1:1433 that speaks the part of the protocol that Mono's System.Data.SqlClient uses
// (PRELOGIN without encryption, LOGIN7, SQL batches, RPC calls of sp_executesql and of the
// schema's procedures, results, errors) and hands every statement to SQLite (Engine.cs), which
// does the real SQL work. Arguments: the T-SQL scripts to load into the database AlphaII.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        var alpha = new Database("AlphaII");
        foreach (var script in args)
            alpha.Execute(File.ReadAllText(script), null);
        var databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase) { ["AlphaII"] = alpha };
        var listener = new TcpListener(IPAddress.Loopback, 1433);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:1433");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new Session(client, databases).Run()) { IsBackground = true }.Start();
        }
    }
}

/// <summary>One client connection: reads TDS messages and answers each one.</summary>
public class Session
{
    private readonly TcpClient client;
    private readonly NetworkStream stream;
    private readonly Dictionary<string, Database> databases;
    private Database db;

    public Session(TcpClient client, Dictionary<string, Database> databases)
    {
        this.client = client;
        this.databases = databases;
        stream = client.GetStream();
    }

    public void Run()
    {
        try
        {
            while (ReadMessage(out var type, out var data))
            {
                var w = new TokenWriter();
                switch (type)
                {
                    case 0x12: w.PreLogin(); break;
                    case 0x10: Login(data, w); break;
                    case 0x01: Batch(data, w); break;
                    case 0x03: Rpc(data, w); break;
                    case 0x06: w.Done(0xFD, 0x0020, 0, 0); break;
                    default: w.Error($"Unsupported TDS message type {type}."); w.Done(0xFD, 0x0002, 0, 0); break;
                }
                Send(w.ToArray());
            }
        }
        catch (IOException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        client.Close();
    }

    private bool ReadMessage(out byte type, out byte[] data)
    {
        var message = new MemoryStream();
        type = 0;
        var header = new byte[8];
        while (true)
        {
            if (!ReadExactly(header)) { data = null; return false; }
            type = header[0];
            var body = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadExactly(body)) { data = null; return false; }
            message.Write(body);
            if ((header[1] & 0x01) != 0) break;
        }
        data = message.ToArray();
        return true;
    }

    private bool ReadExactly(byte[] buffer)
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

    private void Send(byte[] payload)
    {
        const int max = 4096 - 8;
        int offset = 0;
        byte packet = 1;
        do
        {
            int size = Math.Min(max, payload.Length - offset);
            bool last = offset + size >= payload.Length;
            var header = new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packet++, 0 };
            stream.Write(header);
            stream.Write(payload, offset, size);
            offset += size;
        } while (offset < payload.Length);
    }

    private void Login(byte[] data, TokenWriter w)
    {
        // Only the database name is read from the login; no user or password is checked, whereas
        // SQL Server rejects a login it cannot authenticate.
        int offset = BitConverter.ToUInt16(data, 68), length = BitConverter.ToUInt16(data, 70);
        string name = Encoding.Unicode.GetString(data, offset, length * 2);
        // An empty database name opens AlphaII, where SQL Server would open the login's default
        // database.
        if (name.Length == 0) name = "AlphaII";
        if (!databases.TryGetValue(name, out db))
        {
            w.Error($"Cannot open database \"{name}\" requested by the login. The login failed.", 4060);
            w.Done(0xFD, 0x0002, 0, 0);
            return;
        }
        w.EnvChange(1, name, "master");
        w.Collation();
        // The packet size is announced as 4096 whatever the client asked for, and Send always
        // splits answers at that size.
        w.EnvChange(4, "4096", "4096");
        w.LoginAck();
        w.Done(0xFD, 0, 0, 0);
    }

    private static int SkipAllHeaders(byte[] data) => BitConverter.ToInt32(data, 0);

    private void Batch(byte[] data, TokenWriter w)
    {
        int start = SkipAllHeaders(data);
        string sql = Encoding.Unicode.GetString(data, start, data.Length - start);
        List<Result> results;
        // A failing statement sends only the error: the results of the batch's earlier statements,
        // which SQL Server would still send, are dropped, though their changes stay in the
        // database.
        try { results = db.Execute(sql, null); }
        catch (SqlError e) { w.Error(e.Message); w.Done(0xFD, 0x0002, 0, 0); return; }
        for (int i = 0; i < results.Count; i++)
            w.Result(results[i], 0xFD, i < results.Count - 1);
        if (results.Count == 0) w.Done(0xFD, 0, 0, 0);
    }

    private void Rpc(byte[] data, TokenWriter w)
    {
        var r = new RpcReader(data, SkipAllHeaders(data));
        string procedure = r.ProcedureName();
        r.UShort(); // option flags
        var parameters = new List<KeyValuePair<string, object>>();
        while (!r.End)
            parameters.Add(r.Parameter());
        List<Result> results;
        try
        {
            if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in parameters.Skip(2)) values[p.Key] = p.Value;
                results = db.Execute((string)parameters[0].Value, values);
            }
            else
                results = db.Call(procedure, parameters);
        }
        catch (SqlError e) { w.Error(e.Message); w.Done(0xFE, 0x0002, 0, 0); return; }
        foreach (var result in results)
            w.Result(result, 0xFF, true);
        w.ReturnStatus(0);
        w.Done(0xFE, 0, 0, 0);
    }
}

/// <summary>Reads the procedure name and the parameters of an RPC request.</summary>
public class RpcReader
{
    private readonly byte[] data;
    private int pos;
    public RpcReader(byte[] data, int pos) { this.data = data; this.pos = pos; }
    public bool End => pos >= data.Length || data[pos] == 0x80 || data[pos] == 0xFF;
    public int UShort() { int v = BitConverter.ToUInt16(data, pos); pos += 2; return v; }
    private int Byte() => data[pos++];
    private string Unicode(int chars) { var s = Encoding.Unicode.GetString(data, pos, chars * 2); pos += chars * 2; return s; }

    public string ProcedureName()
    {
        int length = UShort();
        if (length != 0xFFFF) return Unicode(length);
        int id = UShort();
        // Of the procedures SQL Server lets a client name by number, only sp_executesql is known
        // here; any other id throws, which ends the session.
        if (id == 10) return "sp_executesql";
        throw new NotSupportedException($"RPC procedure id {id}");
    }

    public KeyValuePair<string, object> Parameter()
    {
        string name = Unicode(Byte());
        Byte(); // status flags
        // Only int and nvarchar parameters are read; any other type throws NotSupportedException,
        // which Run does not turn into an error token, so the session closes, whereas SQL Server
        // accepts every parameter type.
        int type = Byte();
        object value;
        switch (type)
        {
            case 0x26: // INTN
                {
                    Byte();
                    int length = Byte();
                    value = length == 0 ? null : length == 4 ? BitConverter.ToInt32(data, pos) : (object)BitConverter.ToInt64(data, pos);
                    pos += length;
                    break;
                }
            case 0xE7: // NVARCHAR
                {
                    int max = UShort();
                    pos += 5; // collation
                    byte[] bytes = max == 0xFFFF ? Plp() : ShortLengthBytes();
                    value = bytes == null ? null : Encoding.Unicode.GetString(bytes);
                    break;
                }
            default: throw new NotSupportedException($"RPC parameter type 0x{type:X2}");
        }
        return new KeyValuePair<string, object>(name, value);
    }

    private byte[] ShortLengthBytes()
    {
        int length = UShort();
        if (length == 0xFFFF) return null;
        var bytes = data.AsSpan(pos, length).ToArray();
        pos += length;
        return bytes;
    }

    /// <summary>Partially length-prefixed value: total length (8 bytes), then chunks ending with a 0 chunk.</summary>
    private byte[] Plp()
    {
        ulong total = BitConverter.ToUInt64(data, pos);
        pos += 8;
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        while (true)
        {
            int chunk = BitConverter.ToInt32(data, pos);
            pos += 4;
            if (chunk == 0) break;
            ms.Write(data, pos, chunk);
            pos += chunk;
        }
        return ms.ToArray();
    }
}

/// <summary>Builds the tokens of one server answer.</summary>
public class TokenWriter
{
    private readonly MemoryStream ms = new MemoryStream();
    private static readonly byte[] CollationBytes = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    public byte[] ToArray() => ms.ToArray();
    private void B(int b) => ms.WriteByte((byte)b);
    private void U16(int v) { B(v); B(v >> 8); }
    private void I32(int v) => ms.Write(BitConverter.GetBytes(v));
    private void I64(long v) => ms.Write(BitConverter.GetBytes(v));
    private void BVarChar(string s) { B(s.Length); ms.Write(Encoding.Unicode.GetBytes(s)); }

    public void PreLogin()
    {
        // option rows: token, offset (BE), length (BE); data after the 0xFF terminator
        var options = new (int token, byte[] value)[]
        {
            (0x00, new byte[] { 16, 0, 0, 0, 0, 0 }), (0x01, new byte[] { 0x02 }), (0x02, new byte[] { 0x00 }),
            (0x03, new byte[4]), (0x04, new byte[] { 0x00 }),
        };
        int offset = options.Length * 5 + 1;
        foreach (var (token, value) in options)
        {
            B(token); B(offset >> 8); B(offset); B(value.Length >> 8); B(value.Length);
            offset += value.Length;
        }
        B(0xFF);
        foreach (var (_, value) in options) ms.Write(value);
    }

    public void EnvChange(int type, string newValue, string oldValue)
    {
        B(0xE3); U16(3 + 2 * (newValue.Length + oldValue.Length)); B(type); BVarChar(newValue); BVarChar(oldValue);
    }

    public void Collation() { B(0xE3); U16(8); B(7); B(5); ms.Write(CollationBytes); B(0); }

    public void LoginAck()
    {
        const string program = "SQL Server stand-in";
        B(0xAD); U16(1 + 4 + 1 + program.Length * 2 + 4);
        B(1); B(0x74); B(0); B(0); B(4);
        BVarChar(program);
        B(16); B(0); B(0); B(0);
    }

    public void Done(int token, int status, int command, long rows)
    {
        B(token); U16(status); U16(command); I64(rows);
    }

    public void ReturnStatus(int value) { B(0x79); I32(value); }

    public void Error(string message, int number = 50000)
    {
        // Every error carries this fixed server name and, unless a number is passed, the same
        // number; state and severity are fixed too, whereas SQL Server sets them for each error.
        const string server = "dbserver.example";
        B(0xAA);
        U16(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4);
        I32(number); B(1); B(16);
        U16(message.Length); ms.Write(Encoding.Unicode.GetBytes(message));
        BVarChar(server); B(0); I32(1);
    }

    /// <summary>A result set (or a statement's row count) closed by DONE, DONEINPROC.</summary>
    public void Result(Result result, int doneToken, bool more)
    {
        int status = 0x0010 | (more ? 0x0001 : 0);
        if (result.Columns == null)
        {
            Done(doneToken, status, 0xC3, result.RowsAffected);
            return;
        }
        B(0x81); U16(result.Columns.Count);
        foreach (var c in result.Columns)
        {
            I32(0); U16(0x0009);
            switch (c.Kind)
            {
                case ColumnKind.Int: B(0x26); B(4); break;
                case ColumnKind.Xml: B(0xF1); B(0); break;
                default: B(0xE7); U16(c.Max ? 0xFFFF : 8000); ms.Write(CollationBytes); break;
            }
            BVarChar(c.Name.Length > 128 ? c.Name.Substring(0, 128) : c.Name);
        }
        foreach (var row in result.Rows)
        {
            B(0xD1);
            for (int i = 0; i < row.Length; i++)
                Value(result.Columns[i], row[i]);
        }
        Done(doneToken, status, 0xC1, result.Rows.Count);
    }

    private void Value(Column c, object v)
    {
        switch (c.Kind)
        {
            case ColumnKind.Int: if (v == null) B(0); else { B(4); I32(Convert.ToInt32(v)); } break;
            default:
                {
                    byte[] bytes = v == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                    if (c.Kind == ColumnKind.NVarChar && !c.Max)
                    {
                        if (bytes == null) U16(0xFFFF); else { U16(bytes.Length); ms.Write(bytes); }
                    }
                    else if (bytes == null) I64(-1);
                    else
                    {
                        I64(bytes.Length);
                        if (bytes.Length > 0) { I32(bytes.Length); ms.Write(bytes); }
                        I32(0);
                    }
                    break;
                }
        }
    }
}
