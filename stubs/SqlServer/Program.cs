// Stand-in for SQL Server (the shop's SPDV database), which can't be had on this machine: a TDS listener on
// 127.0.0.1 (port 1433 unless given another) that hands each statement to PostgreSQL through Npgsql, one
// PostgreSQL connection per client connection. It speaks only what the service's SqlClient and Entity
// Framework send: PRELOGIN without encryption, LOGIN7, SQL batches, sp_executesql RPCs and transaction
// requests; statements are rewritten only as far as they need ([names], TOP (n), exec).
// PostgreSQL is reached with the connection string in SPDV_PG, or the default below.
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

// Accepts loopback clients without end and serves each one on a thread-pool task with its own
// Session. A Session reads whole TDS messages, dispatches on their type and answers each with one
// tabular-result message. Its PostgreSQL connection, opened only at LOGIN7, and its current
// transaction carry over from one message to the next, and an unknown message type closes the
// connection.
int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
string pg = Environment.GetEnvironmentVariable("SPDV_PG")
    ?? "Host=localhost;Username=spdv;Password=spdv;Database=spdv;Search Path=dbo";
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new Session(client, pg).Run());
}

class Session(TcpClient client, string pg)
{
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    readonly NetworkStream stream = client.GetStream();
    NpgsqlConnection db;
    NpgsqlTransaction tx;
    long txId;

    public void Run()
    {
        try
        {
            while (Read() is (byte type, byte[] data))
            {
                switch (type)
                {
                    case 0x12: Send(PreLogin()); break;
                    case 0x10: Send(Login()); break;
                    case 0x01: Send(Execute(Encoding.Unicode.GetString(data.AsSpan(SkipHeaders(data))), [])); break;
                    case 0x03: Send(Rpc(data)); break;
                    case 0x0E: Send(Transaction(data)); break;
                    default: return;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException)
        {
        }
        finally
        {
            db?.Dispose();
            client.Dispose();
        }
    }

    // One message: the payloads of its packets up to the one marked end of message.
    (byte, byte[])? Read()
    {
        var message = new MemoryStream();
        byte[] header = new byte[8];
        do
        {
            if (!Fill(header))
                return null;
            byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
            if (!Fill(payload))
                return null;
            message.Write(payload);
        } while ((header[1] & 1) == 0);
        return (header[0], message.ToArray());
    }

    bool Fill(byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
            if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                return false;
        return true;
    }

    // A tabular result (type 4) in packets of at most 4096 bytes, the last marked end of message.
    void Send(byte[] message)
    {
        for (int offset = 0, packet = 1; ; packet++)
        {
            int length = Math.Min(4096 - 8, message.Length - offset);
            bool last = offset + length == message.Length;
            stream.Write([4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)packet, 0]);
            stream.Write(message, offset, length);
            offset += length;
            if (last)
                return;
        }
    }

    static int SkipHeaders(byte[] data) => BitConverter.ToInt32(data, 0);

    static byte[] PreLogin()
    {
        // VERSION 10.50, ENCRYPTION not supported, INSTOPT and MARS off.
        byte[][] options = [[10, 50, 0x06, 0x40, 0, 0], [2], [0], [0]];
        byte[] tokens = [0, 1, 2, 4];
        var w = new BinaryWriter(new MemoryStream());
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; offset += options[i].Length, i++)
            w.Write([tokens[i], (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length]);
        w.Write((byte)0xFF);
        foreach (byte[] option in options)
            w.Write(option);
        return Bytes(w);
    }

    /// <summary>
    /// The LOGIN7 payload is never read, so any login is accepted and the reply always names
    /// database SPDV. SQL Server instead checks the credentials and moves to the database the login
    /// asks for.
    /// </summary>
    byte[] Login()
    {
        try
        {
            db = new NpgsqlConnection(pg);
            db.Open();
        }
        catch (Exception ex)
        {
            return Failure(ex.Message);
        }
        var w = new BinaryWriter(new MemoryStream());
        EnvChange(w, 1, BVarchar("SPDV"), BVarchar("master"));
        EnvChange(w, 7, [5, .. Collation], [0]);
        byte[] name = BVarchar("SQL Server stand-in");
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + name.Length + 4));
        w.Write([1, 0x73, 0x0B, 0x00, 0x03]);
        w.Write(name);
        w.Write([10, 50, 0x06, 0x40]);
        w.Write(Done(0, 0));
        return Bytes(w);
    }

    byte[] Transaction(byte[] data)
    {
        var w = new BinaryWriter(new MemoryStream());
        int request = BitConverter.ToUInt16(data, SkipHeaders(data));
        try
        {
            byte[] descriptor = BVarbyte(BitConverter.GetBytes(txId));
            switch (request)
            {
                case 5:
                    tx = db.BeginTransaction();
                    EnvChange(w, 8, BVarbyte(BitConverter.GetBytes(++txId)), [0]);
                    break;
                case 7:
                    tx.Commit();
                    EnvChange(w, 9, [0], descriptor);
                    break;
                case 8:
                    tx.Rollback();
                    EnvChange(w, 10, [0], descriptor);
                    break;
                // Only begin, commit and rollback are handled here, and a save-point request (9)
                // gives an error, where SQL Server carries it out.
                default:
                    throw new NotSupportedException($"Transaction request {request} is not supported");
            }
            if (request != 5)
                tx = null;
            w.Write(Done(0, 0));
            return Bytes(w);
        }
        catch (Exception ex)
        {
            return Failure(ex.Message);
        }
    }

    // sp_executesql: @stmt, @params (the declarations, which PostgreSQL infers), then the values.
    byte[] Rpc(byte[] data)
    {
        int p = SkipHeaders(data);
        int nameLength = BitConverter.ToUInt16(data, p);
        p += 2;
        if (nameLength != 0xFFFF || BitConverter.ToUInt16(data, p) != 10)
            return Failure("Only sp_executesql is supported");
        p += 4;
        var values = new List<(string, object)>();
        try
        {
            while (p < data.Length)
            {
                string name = Encoding.Unicode.GetString(data, p + 1, data[p] * 2);
                p += 1 + data[p] * 2 + 1;
                values.Add((name, Value(data, ref p)));
            }
        }
        catch (NotSupportedException ex)
        {
            return Failure(ex.Message);
        }
        return Execute((string)values[0].Item2, values.Skip(2));
    }

    static object Value(byte[] data, ref int p)
    {
        byte type = data[p++];
        switch (type)
        {
            case 0xE7 or 0xEF:
                p += 2 + 5;
                int length = BitConverter.ToUInt16(data, p);
                p += 2 + (length == 0xFFFF ? 0 : length);
                return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(data, p - length, length);
            case 0x6A or 0x6C:
                byte scale = data[p + 2];
                int bytes = data[p + 3];
                p += 4 + bytes;
                if (bytes == 0)
                    return DBNull.Value;
                var magnitude = new BigInteger(data.AsSpan(p - bytes + 1, bytes - 1), isUnsigned: true);
                decimal value = (decimal)magnitude / (decimal)BigInteger.Pow(10, scale);
                return data[p - bytes] == 1 ? value : -value;
            default:
                throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported");
        }
    }

    byte[] Execute(string sql, IEnumerable<(string, object)> parameters)
    {
        try
        {
            var w = new BinaryWriter(new MemoryStream());
            using var command = new NpgsqlCommand(Translate(sql), db, tx);
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value);
            using NpgsqlDataReader reader = command.ExecuteReader();
            if (reader.FieldCount == 0)
            {
                w.Write(Done(0x10, reader.RecordsAffected));
                return Bytes(w);
            }
            // Only the first result set of a batch is sent back, unlike SQL Server, which returns
            // every one.
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            Results(w, reader, rows);
            w.Write(Done(0x10, rows.Count));
            return Bytes(w);
        }
        catch (Exception ex)
        {
            return Failure(ex.Message);
        }
    }

    // COLMETADATA and ROW tokens for int, bigint, numeric, text and timestamp columns.
    static void Results(BinaryWriter w, NpgsqlDataReader reader, List<object[]> rows)
    {
        w.Write((byte)0x81);
        w.Write((ushort)reader.FieldCount);
        var scales = new int[reader.FieldCount];
        var types = new Type[reader.FieldCount];
        for (int i = 0; i < reader.FieldCount; i++)
        {
            w.Write(0);
            w.Write((ushort)1);
            Type type = types[i] = reader.GetFieldType(i);
            if (type == typeof(int) || type == typeof(long))
                w.Write([0x26, (byte)(type == typeof(long) ? 8 : 4)]);
            else if (type == typeof(decimal))
            {
                scales[i] = rows.Select(r => r[i] is decimal d ? d.Scale : 0).DefaultIfEmpty().Max();
                // Precision is always given as 38, and the scale as the largest one found in the
                // rows (0 when there are none), where SQL Server reports the column's declared
                // precision and scale.
                w.Write([0x6C, 17, 38, (byte)scales[i]]);
            }
            else if (type == typeof(string))
            {
                w.Write((byte)0xE7);
                w.Write((ushort)8000);
                w.Write(Collation);
            }
            else if (type == typeof(DateTime))
                w.Write([0x6F, 8]);
            else
                throw new NotSupportedException($"Column type {type} is not supported");
            w.Write(BVarchar(reader.GetName(i)));
        }
        foreach (object[] row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
                Write(w, row[i], scales[i], types[i] == typeof(string));
        }
    }

    static void Write(BinaryWriter w, object value, int scale, bool text)
    {
        switch (value)
        {
            case DBNull when text:
                w.Write(ushort.MaxValue);
                break;
            case DBNull:
                w.Write((byte)0);
                break;
            case int n: w.Write((byte)4); w.Write(n); break;
            case long n: w.Write((byte)8); w.Write(n); break;
            case decimal d:
                var magnitude = new BigInteger(Math.Abs(d) * (decimal)Math.Pow(10, scale));
                byte[] bytes = new byte[16];
                magnitude.TryWriteBytes(bytes, out _, isUnsigned: true);
                w.Write((byte)17);
                w.Write((byte)(d < 0 ? 0 : 1));
                w.Write(bytes);
                break;
            case string s:
                w.Write((ushort)(s.Length * 2));
                w.Write(Encoding.Unicode.GetBytes(s));
                break;
            case DateTime t:
                w.Write((byte)8);
                w.Write((t.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((uint)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3));
                break;
        }
    }

    // [names] to "names", TOP (n) to a LIMIT n closing the same SELECT, exec name @p to CALL name(@p).
    static string Translate(string sql)
    {
        sql = Regex.Replace(sql, @"\[([^\]]*)\]", "\"$1\"");
        Match exec = Regex.Match(sql, @"^\s*exec(?:ute)?\s+([\w.""]+)\s*(.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (exec.Success)
            return $"CALL {exec.Groups[1].Value}({exec.Groups[2].Value})";
        for (Match top; (top = Regex.Match(sql, @"\bTOP\s*\(\s*(\d+)\s*\)", RegexOptions.IgnoreCase)).Success;)
        {
            int end = top.Index + top.Length;
            for (int depth = 0; end < sql.Length && !(sql[end] == ')' && depth-- == 0); end++)
                if (sql[end] == '(')
                    depth++;
            sql = sql[..top.Index] + sql[(top.Index + top.Length)..end] + $" LIMIT {top.Groups[1].Value} " + sql[end..];
        }
        return sql;
    }

    // An ERROR token, then DONE with its error bit: the client raises it as a SqlException.
    static byte[] Failure(string message)
    {
        var w = new BinaryWriter(new MemoryStream());
        byte[] server = BVarchar("SPDV");
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + server.Length + 1 + 4));
        // Every error goes out as number 50000, state 1, class 16, whatever PostgreSQL reported,
        // unlike SQL Server, which sends the failing statement's own error number.
        w.Write(50000);
        w.Write([1, 16]);
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        w.Write(server);
        w.Write((byte)0);
        w.Write(1);
        w.Write(Done(0x02, 0));
        return Bytes(w);
    }

    static void EnvChange(BinaryWriter w, byte type, byte[] value, byte[] old)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + value.Length + old.Length));
        w.Write(type);
        w.Write(value);
        w.Write(old);
    }

    static byte[] Done(ushort status, long count)
    {
        var w = new BinaryWriter(new MemoryStream());
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write((ushort)0xC1);
        w.Write(count);
        return Bytes(w);
    }

    static byte[] Bytes(BinaryWriter w) => ((MemoryStream)w.BaseStream).ToArray();

    static byte[] BVarchar(string s) => [(byte)s.Length, .. Encoding.Unicode.GetBytes(s)];

    static byte[] BVarbyte(byte[] b) => [(byte)b.Length, .. b];
}
