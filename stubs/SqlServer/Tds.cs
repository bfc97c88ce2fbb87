// Stand-in for Microsoft SQL Server: the TDS 7.4 side (MS-TDS), reading requests and writing token streams.
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

sealed class TdsSession
{
    const byte Prelogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, TransactionManager = 0x0E, Attention = 0x06;
    const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);

    readonly Stream _stream;
    readonly Engine _engine;
    int _packetSize = 4096;
    readonly MemoryStream _out = new MemoryStream();
    long _transactionId;

    public TdsSession(Stream stream, Engine engine)
    {
        _stream = stream;
        _engine = engine;
    }

    public void Run()
    {
        while (true)
        {
            var (type, reset, message) = ReadMessage();
            if (message == null)
                return;
            if (reset)
                _engine.Reset();
            var reader = new TdsReader(message);
            switch (type)
            {
                case Prelogin: WritePrelogin(); break;
                case Login7: Login(reader); break;
                case SqlBatch: reader.SkipAllHeaders(); Execute(false, () => _engine.ExecuteBatch(reader.Utf16(reader.Remaining / 2), null)); break;
                case Rpc: reader.SkipAllHeaders(); RemoteCall(reader); break;
                case TransactionManager: reader.SkipAllHeaders(); Transaction(reader); break;
                case Attention: Done(0xFD, DoneAttention, 0); Flush(); break;
                default: throw new IOException("unknown packet type " + type);
            }
        }
    }

    (byte, bool, byte[]) ReadMessage()
    {
        var body = new MemoryStream();
        byte type = 0;
        bool reset = false, first = true;
        var header = new byte[8];
        while (true)
        {
            if (!ReadExactly(header))
                return (0, false, null);
            type = header[0];
            if (first)
                reset = (header[1] & 0x08) != 0;
            first = false;
            var data = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!ReadExactly(data))
                return (0, false, null);
            body.Write(data);
            if ((header[1] & 0x01) != 0)
                return (type, reset, body.ToArray());
        }
    }

    bool ReadExactly(byte[] buffer)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = _stream.Read(buffer, read, buffer.Length - read);
            if (n == 0)
                return false;
            read += n;
        }
        return true;
    }

    void WritePrelogin()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, terminator, then their data.
        byte[] options = { 0x00, 0x01, 0x02, 0x03, 0x04 };
        byte[][] data = { new byte[] { 16, 0, 0x10, 0x00, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        var offset = options.Length * 5 + 1;
        for (var i = 0; i < options.Length; i++)
        {
            _out.WriteByte(options[i]);
            UShortBigEndian(offset);
            UShortBigEndian(data[i].Length);
            offset += data[i].Length;
        }
        _out.WriteByte(0xFF);
        foreach (var d in data)
            _out.Write(d);
        Flush();
    }

    /// <summary>
    /// Only the packet size and database are read from the login record: user name and password are
    /// ignored, so every login succeeds, whereas SQL Server checks them and rejects a failed login
    /// with error 18456.
    /// </summary>
    void Login(TdsReader reader)
    {
        var requested = BinaryPrimitives.ReadInt32LittleEndian(reader.Data.AsSpan(8));
        if (requested >= 512 && requested <= 32767)
            _packetSize = requested;
        int offset = BinaryPrimitives.ReadUInt16LittleEndian(reader.Data.AsSpan(68)), length = BinaryPrimitives.ReadUInt16LittleEndian(reader.Data.AsSpan(70));
        // With no database named in the login, this stub opens master, while SQL Server opens the
        // login's default database.
        var database = length == 0 ? "master" : Encoding.Unicode.GetString(reader.Data, offset, length * 2);
        _engine.Open(database);

        EnvChange(1, BVarChar(database), BVarChar("master"));
        EnvChange(7, BVarByte(Collation), BVarByte(Array.Empty<byte>()));
        EnvChange(4, BVarChar(_packetSize.ToString(CultureInfo.InvariantCulture)), BVarChar("4096"));
        var ack = new MemoryStream();
        ack.WriteByte(1);
        ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        ack.Write(BVarChar("Microsoft SQL Server"));
        ack.Write(new byte[] { 16, 0, 0x10, 0x00 });
        _out.WriteByte(0xAD);
        UShort((int)ack.Length);
        _out.Write(ack.ToArray());
        Done(0xFD, 0, 0);
        Flush();
    }

    void RemoteCall(TdsReader reader)
    {
        int nameLength = reader.UShort();
        var name = nameLength == 0xFFFF ? "#" + reader.UShort() : reader.Utf16(nameLength);
        reader.UShort();
        var args = new List<(string Name, object Value)>();
        while (reader.Remaining > 0 && reader.Peek() != 0x80 && reader.Peek() != 0xFF)
        {
            var paramName = reader.Utf16(reader.Byte());
            reader.Byte();
            args.Add((paramName, reader.TypedValue()));
        }
        if (name == "#10" || name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            Execute(true, () => _engine.ExecuteSql((string)args[0].Value, args.Count > 1 ? (string)args[1].Value : null, args.Skip(2).ToList()));
        else
            Execute(true, () => _engine.ExecuteProcedure(name, args));
    }

    void Transaction(TdsReader reader)
    {
        int request = reader.UShort();
        try
        {
            switch (request)
            {
                // The isolation level and transaction name that follow a begin request are not
                // read, whereas SQL Server applies them.
                case 5:
                    _engine.Begin();
                    var id = BitConverter.GetBytes(++_transactionId);
                    EnvChange(8, BVarByte(id), BVarByte(Array.Empty<byte>()));
                    break;
                case 7:
                case 8:
                    if (request == 7) _engine.Commit(); else _engine.Rollback();
                    EnvChange((byte)(request == 7 ? 9 : 10), BVarByte(Array.Empty<byte>()), BVarByte(BitConverter.GetBytes(_transactionId)));
                    break;
                default:
                    // A save-transaction request, which SQL Server accepts, fails here with this
                    // error.
                    throw new SqlError(50000, "The stand-in has no transaction manager request " + request + ".");
            }
            Done(0xFD, 0, 0);
        }
        catch (SqlError e)
        {
            Error(e);
            Done(0xFD, DoneError, 0);
        }
        Flush();
    }

    void Execute(bool procedure, Func<List<Output>> run)
    {
        List<Output> outputs;
        SqlError error = null;
        try { outputs = run(); }
        catch (SqlError e) { outputs = e.Outputs; error = e; }
        foreach (var output in outputs)
        {
            if (output.Columns != null)
                Rows(output);
            Done(procedure ? (byte)0xFF : (byte)0xFD, (ushort)(DoneMore | (output.Count >= 0 ? DoneCount : 0)), Math.Max(output.Count, 0));
        }
        if (error != null)
            Error(error);
        if (procedure && error == null)
        {
            // The return status is always 0 and no output parameter values are sent, whereas SQL
            // Server returns the procedure's RETURN value and its output parameters.
            _out.WriteByte(0x79);
            Int(0);
        }
        Done(procedure ? (byte)0xFE : (byte)0xFD, error != null ? DoneError : (ushort)0, 0);
        Flush();
    }

    void Rows(Output output)
    {
        _out.WriteByte(0x81);
        UShort(output.Columns.Length);
        foreach (var column in output.Columns)
        {
            // Every column is sent with user type 0 and flags marking it nullable, whereas SQL
            // Server reports each column's real nullability.
            Int(0);
            UShort(0x0001);
            switch (column.Type)
            {
                // Every string column is described as nvarchar(max) and every binary column as
                // varbinary(max), with values sent in chunks, whatever declared length SQL Server
                // would report.
                case SqlType.NVarChar: _out.WriteByte(0xE7); UShort(0xFFFF); _out.Write(Collation); break;
                case SqlType.VarBinary: _out.WriteByte(0xA5); UShort(0xFFFF); break;
                default: _out.WriteByte(TypeCode(column.Type)); _out.WriteByte((byte)FixedLength(column.Type)); break;
            }
            _out.Write(BVarChar(column.Name));
        }
        foreach (var row in output.Rows)
        {
            _out.WriteByte(0xD1);
            for (var i = 0; i < row.Length; i++)
                Value(output.Columns[i].Type, row[i]);
        }
    }

    static byte TypeCode(SqlType type) => type switch
    {
        SqlType.Bit => 0x68,
        SqlType.Float => 0x6D,
        SqlType.Guid => 0x24,
        SqlType.DateTime => 0x6F,
        _ => 0x26
    };

    static int FixedLength(SqlType type) => type switch
    {
        SqlType.TinyInt or SqlType.Bit => 1,
        SqlType.SmallInt => 2,
        SqlType.Int => 4,
        SqlType.Guid => 16,
        _ => 8
    };

    void Value(SqlType type, object value)
    {
        if (type is SqlType.NVarChar or SqlType.VarBinary)
        {
            if (value == null)
            {
                Long(-1);
                return;
            }
            var bytes = type == SqlType.VarBinary ? (byte[])value : Encoding.Unicode.GetBytes((string)value);
            Long(bytes.Length);
            if (bytes.Length > 0)
            {
                Int(bytes.Length);
                _out.Write(bytes);
            }
            Int(0);
            return;
        }
        if (value == null)
        {
            _out.WriteByte(0);
            return;
        }
        var length = FixedLength(type);
        _out.WriteByte((byte)length);
        var buffer = new byte[length];
        switch (type)
        {
            case SqlType.Guid: ((Guid)value).TryWriteBytes(buffer); break;
            case SqlType.Float: BinaryPrimitives.WriteDoubleLittleEndian(buffer, (double)value); break;
            case SqlType.DateTime:
                var date = (DateTime)value;
                BinaryPrimitives.WriteInt32LittleEndian(buffer, (date.Date - SqlEpoch).Days);
                BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(4), (uint)Math.Min(25919999, Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3)));
                break;
            default:
                var number = (long)value;
                for (var i = 0; i < length; i++)
                    buffer[i] = (byte)(number >> (8 * i));
                break;
        }
        _out.Write(buffer);
    }

    void Error(SqlError e)
    {
        var token = new MemoryStream();
        token.Write(BitConverter.GetBytes(e.Number));
        // State is always 1, the server name is the fixed text below, the procedure name is empty
        // and the line number is always 1, while SQL Server reports the real ones.
        token.WriteByte(1);
        token.WriteByte(e.Class);
        var text = Encoding.Unicode.GetBytes(e.Message);
        token.Write(BitConverter.GetBytes((ushort)(text.Length / 2)));
        token.Write(text);
        token.Write(BVarChar("stand-in"));
        token.Write(BVarChar(""));
        token.Write(BitConverter.GetBytes(1));
        _out.WriteByte(0xAA);
        UShort((int)token.Length);
        _out.Write(token.ToArray());
    }

    void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        _out.WriteByte(0xE3);
        UShort(1 + newValue.Length + oldValue.Length);
        _out.WriteByte(type);
        _out.Write(newValue);
        _out.Write(oldValue);
    }

    void Done(byte token, ushort status, long count)
    {
        _out.WriteByte(token);
        UShort(status);
        UShort(0);
        Long(count);
    }

    void Flush()
    {
        var data = _out.ToArray();
        _out.SetLength(0);
        var max = _packetSize - 8;
        var packet = 1;
        for (var offset = 0; offset < data.Length || offset == 0; offset += max)
        {
            var size = Math.Min(max, data.Length - offset);
            var header = new byte[8];
            header[0] = 0x04;
            header[1] = (byte)(offset + size >= data.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(size + 8));
            // Bytes 4 and 5 of the header, the session id, stay 0 here, whereas SQL Server puts
            // the session's id there.
            header[6] = (byte)packet++;
            _stream.Write(header);
            _stream.Write(data, offset, size);
            if (data.Length == 0)
                break;
        }
        _stream.Flush();
    }

    void UShort(int value) => _out.Write(BitConverter.GetBytes((ushort)value));
    void UShortBigEndian(int value) { _out.WriteByte((byte)(value >> 8)); _out.WriteByte((byte)value); }
    void Int(int value) => _out.Write(BitConverter.GetBytes(value));
    void Long(long value) => _out.Write(BitConverter.GetBytes(value));
    static byte[] BVarChar(string text) => new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
    static byte[] BVarByte(byte[] data) => new[] { (byte)data.Length }.Concat(data).ToArray();
}

/// <summary>Reads the values of a request: strings, numbers and the typed parameter values of an RPC.</summary>
sealed class TdsReader
{
    public readonly byte[] Data;
    int _position;

    public TdsReader(byte[] data) { Data = data; }

    public int Remaining => Data.Length - _position;
    public byte Peek() => Data[_position];
    public byte Byte() => Data[_position++];
    public int UShort() { var v = BinaryPrimitives.ReadUInt16LittleEndian(Data.AsSpan(_position)); _position += 2; return v; }
    public int Int() { var v = BinaryPrimitives.ReadInt32LittleEndian(Data.AsSpan(_position)); _position += 4; return v; }
    public long Long() { var v = BinaryPrimitives.ReadInt64LittleEndian(Data.AsSpan(_position)); _position += 8; return v; }
    public byte[] Bytes(int count) { var v = Data.AsSpan(_position, count).ToArray(); _position += count; return v; }
    public string Utf16(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

    public void SkipAllHeaders()
    {
        // TDS 7.2 and later put ALL_HEADERS (transaction descriptor and the like) before the request.
        var total = BinaryPrimitives.ReadInt32LittleEndian(Data.AsSpan(_position));
        _position += total;
    }

    /// <summary>TYPE_INFO followed by the value, as the engine keeps it (long, double, string, byte[] or null).</summary>
    public object TypedValue()
    {
        var type = Byte();
        switch (type)
        {
            case 0x1F: return null;
            case 0x30: return (long)Byte();
            case 0x32: return (long)Byte();
            case 0x34: return (long)(short)UShort();
            case 0x38: return (long)Int();
            case 0x7F: return Long();
            case 0x3E: return BitConverter.Int64BitsToDouble(Long());
            case 0x3B: return (double)BitConverter.Int32BitsToSingle(Int());
            case 0x3D: return Engine.FormatDate(DateTimeValue(8));
            case 0x26: case 0x68: case 0x6D: case 0x24: case 0x6F: case 0x6E:
            {
                Byte();
                int length = Byte();
                if (length == 0)
                    return null;
                if (type == 0x24) return new Guid(Bytes(16)).ToString();
                if (type == 0x6F) return Engine.FormatDate(DateTimeValue(length));
                if (type == 0x6D) return length == 8 ? BitConverter.Int64BitsToDouble(Long()) : BitConverter.Int32BitsToSingle(Int());
                if (type == 0x6E) return length == 8 ? (((long)Int() << 32) | (uint)Int()) / 10000.0 : Int() / 10000.0;
                var raw = Bytes(length);
                long number = 0;
                for (var i = length - 1; i >= 0; i--)
                    number = (number << 8) | raw[i];
                return length switch { 1 => number, 2 => (long)(short)number, 4 => (long)(int)number, _ => number };
            }
            case 0x6A: case 0x6C:
            {
                Byte();
                Byte();
                int scale = Byte(), length = Byte();
                if (length == 0)
                    return null;
                var positive = Byte() == 1;
                var raw = Bytes(length - 1);
                var value = new System.Numerics.BigInteger(raw, isUnsigned: true);
                var result = (double)value / Math.Pow(10, scale);
                return positive ? result : -result;
            }
            case 0x28: case 0x29: case 0x2A:
            {
                var scale = type == 0x28 ? 0 : Byte();
                int length = Byte();
                if (length == 0)
                    return null;
                var raw = Bytes(length);
                long ticks = 0;
                var timeLength = length - 3;
                for (var i = timeLength - 1; i >= 0; i--)
                    ticks = (ticks << 8) | raw[i];
                var days = raw[timeLength] | (raw[timeLength + 1] << 8) | (raw[timeLength + 2] << 16);
                return Engine.FormatDate(DateTime.MinValue.AddDays(days).AddTicks(ticks * (long)Math.Pow(10, 7 - scale)));
            }
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
            {
                var maxLength = UShort();
                if (type is 0xA7 or 0xAF or 0xE7 or 0xEF)
                    Bytes(5);
                byte[] data;
                if (maxLength == 0xFFFF)
                {
                    if (Long() == -1)
                        return null;
                    var parts = new MemoryStream();
                    for (var chunk = Int(); chunk != 0; chunk = Int())
                        parts.Write(Bytes(chunk));
                    data = parts.ToArray();
                }
                else
                {
                    var length = UShort();
                    if (length == 0xFFFF)
                        return null;
                    data = Bytes(length);
                }
                if (type is 0xA5 or 0xAD)
                    return data;
                return type is 0xE7 or 0xEF ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
            }
            default:
                // Parameter types not handled above, such as XML, sql_variant or table-valued
                // parameters, end in this error, while SQL Server accepts them.
                throw new SqlError(8016, "The stand-in does not read parameters of TDS type 0x" + type.ToString("X2") + ".");
        }
    }

    DateTime DateTimeValue(int length)
    {
        if (length == 4)
            return new DateTime(1900, 1, 1).AddDays(UShort()).AddMinutes(UShort());
        var days = Int();
        var ticks = (uint)Int();
        return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(ticks / 0.3));
    }
}
