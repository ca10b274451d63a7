// Stand-in for SQL Server, not SQL Server: it listens on 127.0.0.1:1433 and speaks
// the part of TDS 7.4 that the service's SqlClient uses (PRELOGIN without TLS,
// LOGIN7, RPC calls of stored procedures). Each stored procedure call becomes
// SELECT * FROM <procedure>("<param>" => $1, ...) on PostgreSQL, every value sent
// as untyped text so that PostgreSQL casts it to the function's parameter type.
// Usage: SqlServer "<Npgsql connection string>"
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Npgsql;
using NpgsqlTypes;

// Each loopback connection is served on its own task. Whole TDS messages are read there, prelogin
// and login get fixed replies, and each RPC becomes a PostgreSQL function call whose rows or error
// return as TDS tokens.
const int PacketSize = 4096;
byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
var invariant = CultureInfo.InvariantCulture;
var baseDate = new DateTime(1900, 1, 1);

var connectionString = args[0];
var listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:1433");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

async Task Serve(TcpClient client)
{
    using var _ = client;
    var stream = client.GetStream();
    NpgsqlConnection? pg = null;
    try
    {
        while (await ReadMessage(stream) is (byte type, byte[] message))
        {
            switch (type)
            {
                case 0x12: // PRELOGIN
                    await Send(stream, PreloginResponse());
                    break;
                case 0x10: // LOGIN7: any user and password
                    pg = new NpgsqlConnection(connectionString);
                    await pg.OpenAsync();
                    await Send(stream, LoginResponse());
                    break;
                case 0x03: // RPC
                    await Send(stream, await Rpc(pg!, message));
                    break;
                default:
                    // Other message types, such as SQL batches, end the connection here, whereas
                    // SQL Server accepts them.
                    throw new InvalidDataException($"TDS message type 0x{type:X2} is not supported");
            }
        }
    }
    catch (Exception e)
    {
        Console.Error.WriteLine(e.Message);
    }
    finally
    {
        pg?.Dispose();
    }
}

// A message spans packets until one has the end-of-message status bit.
async Task<(byte, byte[])?> ReadMessage(NetworkStream stream)
{
    var header = new byte[8];
    var message = new MemoryStream();
    do
    {
        try { await stream.ReadExactlyAsync(header); }
        catch (EndOfStreamException) { return null; }
        var payload = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
        await stream.ReadExactlyAsync(payload);
        message.Write(payload);
    } while ((header[1] & 0x01) == 0);
    return (header[0], message.ToArray());
}

// Sends a tabular result (type 0x04), split into packets of PacketSize.
async Task Send(NetworkStream stream, byte[] payload)
{
    int offset = 0;
    do
    {
        int length = Math.Min(PacketSize - 8, payload.Length - offset);
        var packet = new byte[length + 8];
        packet[0] = 0x04;
        packet[1] = (byte)(offset + length == payload.Length ? 0x01 : 0x00);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
        packet[6] = 1;
        payload.AsSpan(offset, length).CopyTo(packet.AsSpan(8));
        await stream.WriteAsync(packet);
        offset += length;
    } while (offset < payload.Length);
}

byte[] PreloginResponse()
{
    // VERSION (16.0) and ENCRYPTION = ENCRYPT_NOT_SUP, so no TLS follows.
    return new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 };
}

byte[] LoginResponse()
{
    var w = new BinaryWriter(new MemoryStream());
    // The database is always reported as ICSDB, whatever the login asks for; SQL Server reports
    // the database it actually switched to.
    Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, "ICSDB"); BVarChar(t, "master"); });
    Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)collation.Length); t.Write(collation); t.Write((byte)0); });
    // The packet size is fixed at PacketSize, where SQL Server would take the size the client
    // requests at login.
    Token(w, 0xE3, t => { t.Write((byte)4); BVarChar(t, PacketSize.ToString()); BVarChar(t, PacketSize.ToString()); });
    Token(w, 0xAD, t =>
    {
        t.Write((byte)1);
        t.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
        BVarChar(t, "Microsoft SQL Server");
        t.Write(new byte[] { 16, 0, 0, 0 });
    });
    Done(w, 0xFD, 0, 0);
    return ((MemoryStream)w.BaseStream).ToArray();
}

async Task<byte[]> Rpc(NpgsqlConnection pg, byte[] message)
{
    var r = new BinaryReader(new MemoryStream(message));
    r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
    var procedure = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16() * 2));
    r.ReadUInt16(); // option flags
    var names = new List<string>();
    using var cmd = new NpgsqlCommand { Connection = pg };
    while (r.BaseStream.Position < r.BaseStream.Length)
    {
        names.Add(Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)).TrimStart('@').ToLowerInvariant());
        r.ReadByte(); // status flags
        cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Unknown, Value = (object?)ReadValue(r) ?? DBNull.Value });
    }
    cmd.CommandText = $"SELECT * FROM {procedure}({string.Join(", ", names.Select((n, i) => $"\"{n}\" => ${i + 1}"))})";

    var w = new BinaryWriter(new MemoryStream());
    try
    {
        await using var reader = await cmd.ExecuteReaderAsync();
        long rows = 0;
        if (!(reader.FieldCount == 1 && reader.GetDataTypeName(0) == "void"))
        {
            // Numeric columns go out as 8-byte floats and any type not listed in TdsType as
            // NVARCHAR(MAX), where SQL Server would describe each column by its declared type.
            var types = Enumerable.Range(0, reader.FieldCount).Select(i => TdsType(reader.GetDataTypeName(i))).ToArray();
            w.Write((byte)0x81); // COLMETADATA
            w.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                w.Write(0u); // user type
                w.Write((ushort)0x0001); // nullable
                w.Write(types[i].Type);
                if (types[i].Type == 0xE7) { w.Write((ushort)0xFFFF); w.Write(collation); }
                else w.Write(types[i].Length);
                BVarChar(w, reader.GetName(i));
            }
            while (await reader.ReadAsync())
            {
                w.Write((byte)0xD1); // ROW
                for (int i = 0; i < types.Length; i++)
                    WriteValue(w, types[i], reader.IsDBNull(i) ? null : reader.GetValue(i));
                rows++;
            }
        }
        Done(w, 0xFE, 0x0010, rows);
    }
    catch (NpgsqlException e)
    {
        var text = e is PostgresException pe ? pe.MessageText : e.Message;
        Token(w, 0xAA, t =>
        {
            t.Write(50000);
            t.Write((byte)1); // state
            t.Write((byte)16); // class: an error
            t.Write((ushort)text.Length);
            t.Write(Encoding.Unicode.GetBytes(text));
            BVarChar(t, "ICSDB");
            BVarChar(t, procedure);
            t.Write(1);
        });
        Done(w, 0xFE, 0x0002, 0);
    }
    return ((MemoryStream)w.BaseStream).ToArray();
}

// A parameter's TYPE_INFO and value, as text for PostgreSQL; null for NULL.
string? ReadValue(BinaryReader r)
{
    byte type = r.ReadByte();
    switch (type)
    {
        case 0x26: // INTN
        case 0x6D: // FLTN
        case 0x68: // BITN
        case 0x6F: // DATETIMN
        {
            r.ReadByte();
            var b = r.ReadBytes(r.ReadByte());
            if (b.Length == 0) return null;
            return type switch
            {
                0x26 => b.Length switch
                {
                    1 => b[0].ToString(invariant),
                    2 => BitConverter.ToInt16(b).ToString(invariant),
                    4 => BitConverter.ToInt32(b).ToString(invariant),
                    _ => BitConverter.ToInt64(b).ToString(invariant),
                },
                0x6D => b.Length == 4 ? BitConverter.ToSingle(b).ToString("R", invariant) : BitConverter.ToDouble(b).ToString("R", invariant),
                0x68 => b[0] != 0 ? "True" : "False",
                _ => baseDate.AddDays(BitConverter.ToInt32(b)).AddTicks(BitConverter.ToUInt32(b, 4) * TimeSpan.TicksPerSecond / 300)
                    .ToString("yyyy-MM-dd HH:mm:ss.fff", invariant),
            };
        }
        case 0x6A: // DECIMALN
        case 0x6C: // NUMERICN
        {
            r.ReadBytes(2); // max length, precision
            int scale = r.ReadByte();
            int length = r.ReadByte();
            if (length == 0) return null;
            var sign = r.ReadByte() == 1 ? "" : "-";
            var digits = new BigInteger(r.ReadBytes(length - 1), isUnsigned: true).ToString().PadLeft(scale + 1, '0');
            return sign + (scale == 0 ? digits : digits[..^scale] + "." + digits[^scale..]);
        }
        case 0xE7: // NVARCHAR
        {
            int maxLength = r.ReadUInt16();
            r.ReadBytes(collation.Length);
            if (maxLength != 0xFFFF)
            {
                int length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            if (r.ReadUInt64() == ulong.MaxValue) return null; // PLP NULL
            var text = new MemoryStream();
            for (int chunk; (chunk = r.ReadInt32()) != 0;)
                text.Write(r.ReadBytes(chunk));
            return Encoding.Unicode.GetString(text.ToArray());
        }
        default:
            throw new InvalidDataException($"TDS parameter type 0x{type:X2} is not supported");
    }
}

// The TDS type and length of a PostgreSQL result column; text and all else as NVARCHAR(MAX).
(byte Type, byte Length) TdsType(string pgType) => pgType switch
{
    "smallint" or "integer" => (0x26, 4), // INTN
    "bigint" => (0x26, 8),
    "real" or "double precision" or "numeric" => (0x6D, 8), // FLTN
    "boolean" => (0x68, 1), // BITN
    "date" or "timestamp without time zone" or "timestamp with time zone" => (0x6F, 8), // DATETIMN
    _ => (0xE7, 0),
};

void WriteValue(BinaryWriter w, (byte Type, byte Length) column, object? value)
{
    if (column.Type == 0xE7)
    {
        if (value == null) { w.Write(ulong.MaxValue); return; } // PLP NULL
        var bytes = Encoding.Unicode.GetBytes(Convert.ToString(value, invariant)!);
        w.Write((ulong)bytes.Length);
        if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
        w.Write(0); // PLP terminator
        return;
    }
    if (value == null) { w.Write((byte)0); return; }
    w.Write(column.Length);
    switch (column.Type)
    {
        case 0x26 when column.Length == 4: w.Write(Convert.ToInt32(value)); break;
        case 0x26: w.Write(Convert.ToInt64(value)); break;
        case 0x6D: w.Write(Convert.ToDouble(value)); break;
        case 0x68: w.Write(Convert.ToBoolean(value)); break;
        default:
            var time = Convert.ToDateTime(value);
            long ticks = (long)Math.Round(time.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
            w.Write((int)(time.Date - baseDate).TotalDays + (int)(ticks / (300 * 86400)));
            w.Write((uint)(ticks % (300 * 86400)));
            break;
    }
}

void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
{
    var content = new BinaryWriter(new MemoryStream());
    body(content);
    var bytes = ((MemoryStream)content.BaseStream).ToArray();
    w.Write(token);
    w.Write((ushort)bytes.Length);
    w.Write(bytes);
}

void Done(BinaryWriter w, byte token, ushort status, long rows)
{
    w.Write(token);
    w.Write(status);
    w.Write((ushort)0); // current command
    w.Write(rows);
}

void BVarChar(BinaryWriter w, string text)
{
    w.Write((byte)text.Length);
    w.Write(Encoding.Unicode.GetBytes(text));
}
