// Stand-in for SQL Server (it cannot be had on these machines): one client connection speaking TDS
// 7.4 (MS-TDS): PRELOGIN without encryption, LOGIN7, SQL batches, RPC sp_executesql, bulk load and
// attention, answered with LOGINACK, ENVCHANGE, COLMETADATA, ROW, ERROR and DONE tokens.
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

/// <summary>
/// Serves one client socket. RunAsync reads each message, joining packets until the end-of-message
/// bit, and hands it by type to the login, batch, RPC or bulk handler. The handler appends its
/// tokens to a TokenWriter, and the reply is sent cut into packets of the negotiated size.
/// Statements run through the Session that a successful login opens on the requested database.
/// TypeInfo maps SQLite column types to TDS types, and TokenReader decodes parameters and bulk
/// rows.
/// </summary>
public class TdsConnection(TcpClient client, Catalog catalog, ushort spid)
{
    private const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, BulkLoad = 0x07, TabularResult = 0x04;
    private const byte IntN = 0x26, BitN = 0x68, FltN = 0x6D, DecimalN = 0x6A, NumericN = 0x6C, DateTime2N = 0x2A, NVarChar = 0xE7, VarBinary = 0xA5;
    private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    private readonly NetworkStream _stream = client.GetStream();
    private int _packetSize = 4096;
    private byte _packetId;
    private string _loginDatabase = "master";
    private Session? _session;

    public async Task RunAsync()
    {
        try
        {
            while (true)
            {
                var (type, status, message) = await ReadMessageAsync();
                if (type == 0) break;
                // A pooled connection taken again asks for a reset: back to the login database.
                var reset = (status & 0x18) != 0 && _session != null;
                // On a reset this stub only switches the session back to the login database,
                // whereas SQL Server's connection reset also clears the rest of the session state,
                // such as temporary tables and SET options.
                if (reset && !_session!.Database.Equals(_loginDatabase, StringComparison.OrdinalIgnoreCase)) _session.Use(_loginDatabase);
                var response = new TokenWriter();
                if (reset) response.Bytes(0xE3, 3, 0, 18, 0, 0);
                switch (type)
                {
                    case PreLogin: await SendAsync(PreLoginResponse()); continue;
                    case Login7: Login(message, response); break;
                    case SqlBatch: Batch(message, response); break;
                    case Rpc: Procedure(message, response); break;
                    case BulkLoad: Bulk(message, response); break;
                    case Attention: Done(response, 0xFD, DoneAttention, 0); break;
                    default: Error(response, 0xFD, new SqlError(50000, $"Message type {type} is not supported by this stand-in.")); break;
                }
                await SendAsync(response.ToArray());
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or EndOfStreamException)
        {
        }
        finally
        {
            _session?.Dispose();
            client.Dispose();
        }
    }

    private async Task<(byte Type, byte Status, byte[] Message)> ReadMessageAsync()
    {
        var message = new MemoryStream();
        var header = new byte[8];
        byte? firstStatus = null;
        while (true)
        {
            try
            {
                await _stream.ReadExactlyAsync(header);
            }
            catch (EndOfStreamException) when (message.Length == 0)
            {
                return (0, 0, []);
            }
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            await _stream.ReadExactlyAsync(body);
            message.Write(body);
            firstStatus ??= header[1];
            if ((header[1] & 0x01) != 0) return (header[0], firstStatus.Value, message.ToArray());
        }
    }

    private async Task SendAsync(byte[] message)
    {
        var offset = 0;
        do
        {
            var length = Math.Min(_packetSize - 8, message.Length - offset);
            var packet = new byte[length + 8];
            packet[0] = TabularResult;
            packet[1] = (byte)(offset + length == message.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), spid);
            packet[6] = ++_packetId;
            Array.Copy(message, offset, packet, 8, length);
            await _stream.WriteAsync(packet);
            offset += length;
        } while (offset < message.Length);
    }

    /// <summary>
    /// VERSION, ENCRYPTION (not supported, so no TLS at all), INSTOPT, THREADID and MARS (off).
    /// </summary>
    private static byte[] PreLoginResponse()
    {
        byte[][] values = [[16, 0, 0x07, 0xD0, 0, 0], [0x02], [0], [], [0]];
        var w = new TokenWriter();
        var offset = values.Length * 5 + 1;
        for (var i = 0; i < values.Length; i++)
        {
            w.Byte((byte)i).UShortBigEndian((ushort)offset).UShortBigEndian((ushort)values[i].Length);
            offset += values[i].Length;
        }
        w.Byte(0xFF);
        foreach (var value in values) w.Bytes(value);
        return w.ToArray();
    }

    private void Login(byte[] login, TokenWriter w)
    {
        // Only the packet size and the database name are read from LOGIN7, so the user name and
        // password are never checked here, unlike SQL Server, which refuses a login it cannot
        // authenticate.
        var requested = BinaryPrimitives.ReadInt32LittleEndian(login.AsSpan(8));
        int offset = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(68)), length = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(70));
        var database = length > 0 ? Encoding.Unicode.GetString(login, offset, length * 2) : "master";
        if (catalog.FileOf(database) == null)
        {
            Error(w, 0xFD, new SqlError(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.", 11));
            return;
        }
        _loginDatabase = database;
        _session = new Session(catalog, database);
        EnvChange(w, 1, database, "master");
        w.Bytes(0xE3).UShort(8).Byte(7).Byte(5).Bytes(Collation).Byte(0);
        var ack = new TokenWriter().Byte(1).Bytes(0x74, 0x00, 0x00, 0x04).BVarChar("Microsoft SQL Server").Bytes(16, 0, 0x07, 0xD0).ToArray();
        w.Byte(0xAD).UShort((ushort)ack.Length).Bytes(ack);
        var packetSize = Math.Clamp(requested, 512, 32767);
        EnvChange(w, 4, packetSize.ToString(CultureInfo.InvariantCulture), _packetSize.ToString(CultureInfo.InvariantCulture));
        Done(w, 0xFD, 0, 0);
        _packetSize = packetSize;
    }

    private void Batch(byte[] message, TokenWriter w)
    {
        var headers = BinaryPrimitives.ReadInt32LittleEndian(message);
        var sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);
        Results(w, sql, new Dictionary<string, object?>(), 0xFD);
        Done(w, 0xFD, 0, 0);
    }

    /// <summary>
    /// sp_executesql: the statement, the parameter declarations, then the parameters by name.
    /// </summary>
    private void Procedure(byte[] message, TokenWriter w)
    {
        var r = new TokenReader(message, BinaryPrimitives.ReadInt32LittleEndian(message));
        var nameLength = r.UShort();
        var procedure = nameLength == 0xFFFF ? r.UShort().ToString(CultureInfo.InvariantCulture) : r.String(nameLength);
        r.UShort();
        var values = new List<(string Name, object? Value)>();
        while (!r.End)
        {
            var name = r.String(r.Byte());
            r.Byte();
            values.Add((name, r.Value(r.TypeInfo())));
        }
        // Only sp_executesql, given by name or by its TDS procedure id 10, is run; any other
        // procedure gets error 2812 in this stub, while SQL Server runs it when it exists.
        if (procedure != "10" && !procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            Error(w, 0xFE, new SqlError(2812, $"Could not find stored procedure '{procedure}'."));
            return;
        }
        var parameters = values.Skip(2).ToDictionary(v => v.Name, v => v.Value, StringComparer.OrdinalIgnoreCase);
        Results(w, values[0].Value as string ?? "", parameters, 0xFF);
        w.Byte(0x79).Int(0);
        Done(w, 0xFE, 0, 0);
    }

    private void Bulk(byte[] message, TokenWriter w)
    {
        var r = new TokenReader(message, 0);
        var columns = new List<(string Name, TypeInfo Type)>();
        var rows = new List<object?[]>();
        while (!r.End)
        {
            var token = r.Byte();
            if (token == 0x81)
            {
                var count = r.UShort();
                for (var i = 0; i < count; i++)
                {
                    r.Int();
                    r.UShort();
                    var type = r.TypeInfo();
                    columns.Add((r.String(r.Byte()), type));
                }
            }
            else if (token == 0xD1)
                rows.Add(columns.Select(c => r.Value(c.Type)).ToArray());
            else
                break;
        }
        try
        {
            var count = _session!.BulkInsert(columns.Select(c => c.Name).ToList(), rows);
            Done(w, 0xFD, DoneCount, count);
        }
        catch (SqlError ex)
        {
            Error(w, 0xFD, ex);
        }
    }

    /// <summary>
    /// Each statement's result set or count, closed by DONE (batch) or DONEINPROC (procedure); a
    /// failing statement ends the batch with an ERROR token.
    /// </summary>
    private void Results(TokenWriter w, string sql, IReadOnlyDictionary<string, object?> parameters, byte doneToken)
    {
        try
        {
            foreach (var result in _session!.ExecuteBatch(sql, parameters))
            {
                if (result.Columns == null)
                {
                    Done(w, doneToken, (ushort)(DoneMore | (result.RecordsAffected >= 0 ? DoneCount : 0)), Math.Max(0, result.RecordsAffected));
                    continue;
                }
                var types = result.Columns.Select((c, i) => TypeInfo.For(c.DeclaredType, result.Rows.Select(row => row[i]))).ToArray();
                w.Byte(0x81).UShort((ushort)types.Length);
                for (var i = 0; i < types.Length; i++)
                {
                    w.Int(0).UShort(0x0009);
                    types[i].Write(w);
                    w.BVarChar(result.Columns[i].Name);
                }
                foreach (var row in result.Rows)
                {
                    w.Byte(0xD1);
                    for (var i = 0; i < types.Length; i++) types[i].WriteValue(w, row[i]);
                }
                Done(w, doneToken, DoneMore | DoneCount, result.Rows.Count);
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"{ex.Message} <- {sql[..Math.Min(sql.Length, 200)]}");
            Error(w, doneToken, ex as SqlError ?? new SqlError(50000, ex.Message));
        }
    }

    private static void Done(TokenWriter w, byte token, ushort status, long count)
    {
        w.Byte(token).UShort(status).UShort(0xC1).Long(count);
    }

    private static void Error(TokenWriter w, byte doneToken, SqlError error)
    {
        var body = new TokenWriter().Int(error.Number).Byte(1).Byte(error.Severity).UsVarChar(error.Message).BVarChar("SqlServerStandIn").BVarChar("").Int(1).ToArray();
        w.Byte(0xAA).UShort((ushort)body.Length).Bytes(body);
        Done(w, doneToken, DoneError | DoneMore, 0);
    }

    private static void EnvChange(TokenWriter w, byte type, string value, string old)
    {
        var body = new TokenWriter().Byte(type).BVarChar(value).BVarChar(old).ToArray();
        w.Byte(0xE3).UShort((ushort)body.Length).Bytes(body);
    }

    /// <summary>
    /// A column or parameter type: the TDS type byte with its length, precision and scale.
    /// </summary>
    public record TypeInfo(byte Type, int Length, byte Precision = 0, byte Scale = 0)
    {
        public bool Plp => Length == 0xFFFF;

        /// <summary>
        /// The TDS type for a column's declared SQLite type, else for the values it holds.
        /// </summary>
        public static TypeInfo For(string declared, IEnumerable<object?> values)
        {
            var d = declared.ToLowerInvariant();
            var size = Regex.Match(d, @"\((\d+)\s*(?:,\s*(\d+))?\)");
            if (d.Contains("bigint")) return new(IntN, 8);
            if (d.Contains("int")) return values.All(v => v is not long l || l is >= int.MinValue and <= int.MaxValue) ? new(IntN, 4) : new(IntN, 8);
            if (d.StartsWith("bit")) return new(BitN, 1);
            if (d.Contains("dec") || d.Contains("numeric") || d.Contains("money"))
                return new(DecimalN, 17, size.Success ? byte.Parse(size.Groups[1].Value) : (byte)18, size.Groups[2].Success ? byte.Parse(size.Groups[2].Value) : d.Contains("money") ? (byte)4 : (byte)0);
            if (d.Contains("float") || d.Contains("real") || d.Contains("double")) return new(FltN, 8);
            if (d.Contains("date") || d.Contains("time")) return new(DateTime2N, 0, 0, 7);
            if (d.Contains("binary") || d.Contains("blob") || values.Any(v => v is byte[])) return new(VarBinary, 8000);
            if (d.Length == 0 && values.FirstOrDefault(v => v != null) is var first && first is long or double)
                return first is long ? For("int", values) : new(FltN, 8);
            return new(NVarChar, d.Contains("max") || d == "text" || values.Any(v => v is string s && s.Length > 4000) ? 0xFFFF : 8000);
        }

        public void Write(TokenWriter w)
        {
            w.Byte(Type);
            switch (Type)
            {
                case DecimalN: w.Byte((byte)Length).Byte(Precision).Byte(Scale); break;
                case DateTime2N: w.Byte(Scale); break;
                case NVarChar: w.UShort((ushort)Length).Bytes(Collation); break;
                case VarBinary: w.UShort((ushort)Length); break;
                default: w.Byte((byte)Length); break;
            }
        }

        public void WriteValue(TokenWriter w, object? value)
        {
            if (Type is NVarChar or VarBinary)
            {
                var bytes = value == null ? null : value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)!);
                if (Plp)
                {
                    if (bytes == null) { w.Long(-1); return; }
                    w.Long(bytes.Length);
                    if (bytes.Length > 0) w.Int(bytes.Length).Bytes(bytes);
                    w.Int(0);
                }
                else if (bytes == null) w.UShort(0xFFFF);
                else w.UShort((ushort)bytes.Length).Bytes(bytes);
                return;
            }
            if (value == null) { w.Byte(0); return; }
            switch (Type)
            {
                case IntN when Length == 8: w.Byte(8).Long(Convert.ToInt64(value, CultureInfo.InvariantCulture)); break;
                case IntN: w.Byte(4).Int(Convert.ToInt32(value, CultureInfo.InvariantCulture)); break;
                case BitN: w.Byte(1).Byte((byte)(Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0 ? 1 : 0)); break;
                case FltN: w.Byte(8).Long(BitConverter.DoubleToInt64Bits(Convert.ToDouble(value, CultureInfo.InvariantCulture))); break;
                case DecimalN:
                    var number = Math.Round(Convert.ToDecimal(value, CultureInfo.InvariantCulture), Scale, MidpointRounding.AwayFromZero);
                    var unscaled = new BigInteger(Math.Abs(number) * (decimal)Math.Pow(10, Scale));
                    var digits = new byte[16];
                    unscaled.TryWriteBytes(digits, out _, isUnsigned: true);
                    w.Byte(17).Byte((byte)(number < 0 ? 0 : 1)).Bytes(digits);
                    break;
                case DateTime2N:
                    var date = value as DateTime? ?? DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture);
                    var time = new byte[8];
                    BinaryPrimitives.WriteInt64LittleEndian(time, date.TimeOfDay.Ticks);
                    var days = BitConverter.GetBytes(date.Date.Ticks / TimeSpan.TicksPerDay);
                    w.Byte(8).Bytes(time[..5]).Bytes(days[..3]);
                    break;
            }
        }
    }

    public class TokenWriter
    {
        private readonly MemoryStream _buffer = new();
        public TokenWriter Byte(byte value) { _buffer.WriteByte(value); return this; }
        public TokenWriter Bytes(params byte[] value) { _buffer.Write(value); return this; }
        public TokenWriter UShort(ushort value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, value); _buffer.Write(b); return this; }
        public TokenWriter UShortBigEndian(ushort value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, value); _buffer.Write(b); return this; }
        public TokenWriter Int(int value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, value); _buffer.Write(b); return this; }
        public TokenWriter Long(long value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, value); _buffer.Write(b); return this; }
        public TokenWriter BVarChar(string value) => Byte((byte)value.Length).Bytes(Encoding.Unicode.GetBytes(value));
        public TokenWriter UsVarChar(string value) => UShort((ushort)value.Length).Bytes(Encoding.Unicode.GetBytes(value));
        public byte[] ToArray() => _buffer.ToArray();
    }

    public class TokenReader(byte[] data, int position)
    {
        public bool End => position >= data.Length;
        public byte Byte() => data[position++];
        public ushort UShort() { var v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(position)); position += 2; return v; }
        public int Int() { var v = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(position)); position += 4; return v; }
        public long Long() { var v = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(position)); position += 8; return v; }
        public byte[] Bytes(int count) { var v = data[position..(position + count)]; position += count; return v; }
        public string String(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

        public TypeInfo TypeInfo()
        {
            var type = Byte();
            switch (type)
            {
                case IntN or BitN or FltN: return new(type, Byte());
                case DecimalN or NumericN: return new(DecimalN, Byte(), Byte(), Byte());
                case DateTime2N: return new(type, 0, 0, Byte());
                case NVarChar: var length = UShort(); Bytes(5); return new(type, length);
                case VarBinary: return new(type, UShort());
                // Only the types in these cases are decoded; any other parameter or bulk column
                // type, such as datetime or uniqueidentifier, fails with error 50000 in this stub,
                // though SQL Server accepts them.
                default: throw new SqlError(50000, $"TDS type 0x{type:X2} is not supported by this stand-in.");
            }
        }

        public object? Value(TypeInfo type)
        {
            if (type.Type is NVarChar or VarBinary)
            {
                byte[]? bytes;
                if (type.Plp)
                {
                    var total = Long();
                    if (total == -1) return null;
                    var all = new MemoryStream();
                    for (var chunk = Int(); chunk != 0; chunk = Int()) all.Write(Bytes(chunk));
                    bytes = all.ToArray();
                }
                else
                {
                    var length = UShort();
                    if (length == 0xFFFF) return null;
                    bytes = Bytes(length);
                }
                return type.Type == NVarChar ? Encoding.Unicode.GetString(bytes) : bytes;
            }
            var size = Byte();
            if (size == 0) return null;
            var value = Bytes(size);
            switch (type.Type)
            {
                case IntN: return size switch { 1 => value[0], 2 => BitConverter.ToInt16(value), 4 => BitConverter.ToInt32(value), _ => BitConverter.ToInt64(value) };
                case BitN: return value[0] != 0;
                case FltN: return size == 4 ? BitConverter.ToSingle(value) : BitConverter.ToDouble(value);
                case DecimalN:
                    var unscaled = new BigInteger(value.AsSpan(1), isUnsigned: true);
                    var number = (decimal)unscaled / (decimal)Math.Pow(10, type.Scale);
                    return value[0] == 1 ? number : -number;
                default:
                    var timeLength = size - 3;
                    var timeBytes = new byte[8];
                    value.AsSpan(0, timeLength).CopyTo(timeBytes);
                    var ticks = BitConverter.ToInt64(timeBytes) * (long)Math.Pow(10, 7 - type.Scale);
                    var days = value[timeLength] | value[timeLength + 1] << 8 | value[timeLength + 2] << 16;
                    return new DateTime(days * TimeSpan.TicksPerDay + ticks);
            }
        }
    }
}
