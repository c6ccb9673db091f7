// Stand-in for an EtherNet/IP PLC (a plain server, not a controller): answers RegisterSession,
// UnRegisterSession and SendRRData carrying CIP Read Tag / Write Tag, directly or inside an
// Unconnected Send, from a table of atomic tags. Listens on port 44818 of a loopback address.
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace StandIns;

public sealed class Plc : TcpStandIn
{
    private static readonly Dictionary<string, (ushort Code, int Size)> Types = new()
    {
        ["BOOL"] = (0xC1, 1), ["SINT"] = (0xC2, 1), ["INT"] = (0xC3, 2), ["DINT"] = (0xC4, 4), ["REAL"] = (0xCA, 4),
    };

    private readonly Dictionary<string, (ushort Code, byte[] Value)> _tags = new();
    private uint _nextSession = 0x1000;

    /// <summary>Tags that answer "path destination unknown" for now, as while a program download
    /// replaces them.</summary>
    public HashSet<string> Unavailable { get; } = [];

    /// <summary>Tags as name:TYPE=value, e.g. "Line.Speed:DINT=1200".</summary>
    public Plc(string ip, IEnumerable<string> tags, int port = 44818) : base(ip, port)
    {
        foreach (var spec in tags)
        {
            var (name, rest) = (spec[..spec.LastIndexOf(':')], spec[(spec.LastIndexOf(':') + 1)..]);
            var type = rest[..rest.IndexOf('=')].ToUpperInvariant();
            var value = double.Parse(rest[(rest.IndexOf('=') + 1)..], CultureInfo.InvariantCulture);
            var bytes = new byte[Types[type].Size];
            switch (type)
            {
                case "BOOL": bytes[0] = value != 0 ? (byte)1 : (byte)0; break;     // bit 0, as the driver reads and writes it
                case "SINT": bytes[0] = (byte)(sbyte)value; break;
                case "INT": BinaryPrimitives.WriteInt16LittleEndian(bytes, (short)value); break;
                case "DINT": BinaryPrimitives.WriteInt32LittleEndian(bytes, (int)value); break;
                case "REAL": BinaryPrimitives.WriteSingleLittleEndian(bytes, (float)value); break;
            }
            _tags[name] = (Types[type].Code, bytes);
        }
    }

    /// <summary>A tag's current value as a number.</summary>
    public double Get(string name)
    {
        lock (_tags)
        {
            var (code, v) = _tags[name];
            return code switch
            {
                0xC1 => v[0] != 0 ? 1 : 0,
                0xC2 => (sbyte)v[0],
                0xC3 => BinaryPrimitives.ReadInt16LittleEndian(v),
                0xC4 => BinaryPrimitives.ReadInt32LittleEndian(v),
                _ => BinaryPrimitives.ReadSingleLittleEndian(v),
            };
        }
    }

    protected override void Serve(Stream stream)
    {
        while (true)
        {
            var header = ReadExact(stream, 24);
            var data = ReadExact(stream, BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2)));
            ushort command = BinaryPrimitives.ReadUInt16LittleEndian(header);
            byte[] reply;
            uint status = 0;
            switch (command)
            {
                case 0x0065:    // RegisterSession: echo the data, hand out a session handle
                    BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), Interlocked.Increment(ref _nextSession));
                    reply = data;
                    break;
                case 0x0066:    // UnRegisterSession: no reply, close
                    return;
                case 0x006F:
                    // Interface handle, timeout, item count, then the address item and the data item.
                    int pos = 8;
                    pos += 4 + BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos + 2));
                    int length = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos + 2));
                    var cip = Process(data.AsSpan(pos + 4, length).ToArray());
                    reply = new byte[16 + cip.Length];
                    BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(6), 2);
                    BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(12), 0x00B2);
                    BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(14), (ushort)cip.Length);
                    cip.CopyTo(reply, 16);
                    break;
                default:
                    reply = [];
                    status = 0x01;      // invalid or unsupported command
                    break;
            }
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(2), (ushort)reply.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), status);
            stream.Write([.. header, .. reply]);
        }
    }

    /// <summary>One CIP request → its reply (service | 0x80, reserved, status, 0, data).</summary>
    private byte[] Process(byte[] request)
    {
        byte service = request[0];
        var path = request.AsSpan(2, request[1] * 2);
        var data = request.AsSpan(2 + path.Length);

        if (service == 0x52 && path.SequenceEqual((byte[])[0x20, 0x06, 0x24, 0x01]))
            return Process(data.Slice(4, BinaryPrimitives.ReadUInt16LittleEndian(data[2..])).ToArray());
        if (service is not (0x4C or 0x4D))
            return [(byte)(service | 0x80), 0, 0x08, 0];        // service not supported

        var name = new StringBuilder();
        for (int i = 0; i + 1 < path.Length && path[i] == 0x91;)
        {
            int n = path[i + 1];
            name.Append(name.Length > 0 ? "." : "").Append(Encoding.ASCII.GetString(path.Slice(i + 2, n)));
            i += 2 + n + n % 2;
        }
        lock (_tags)
        {
            if (Unavailable.Contains(name.ToString()) || !_tags.TryGetValue(name.ToString(), out var tag))
                return [(byte)(service | 0x80), 0, 0x05, 0];   // path destination unknown
            if (service == 0x4C)
                return [0xCC, 0, 0, 0, (byte)tag.Code, (byte)(tag.Code >> 8), .. tag.Value];
            data.Slice(4, tag.Value.Length).CopyTo(tag.Value);
        }
        Console.WriteLine($"PLC write {name} = {Get(name.ToString()).ToString(CultureInfo.InvariantCulture)}");
        return [0xCD, 0, 0, 0];
    }
}
