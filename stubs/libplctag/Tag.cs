// Stand-in for the libplctag package, which NuGet does not serve here: only the members that
// WhiskerHmiService's EthernetIpDriver calls, speaking real EtherNet/IP explicit messaging
// (encapsulation, SendRRData, CIP Read/Write Tag, Unconnected Send when a Path is given).
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace libplctag;

public enum PlcType { ControlLogix, Micro800, MicroLogix, Slc500, Plc5, LogixPccc, Omron }

public enum Protocol { ab_eip }

/// <summary>One PLC tag: a session to Gateway:44818 and a little-endian value buffer.</summary>
public class Tag : IDisposable
{
    private const int EipPort = 44818;
    private const ushort RegisterSession = 0x0065, UnRegisterSession = 0x0066, SendRRData = 0x006F;
    private const byte ReadTag = 0x4C, WriteTag = 0x4D, UnconnectedSend = 0x52;

    public string Name { get; set; } = "";
    public string Gateway { get; set; } = "";
    public string? Path { get; set; }
    /// <summary>
    /// The stub stores PlcType and Protocol but never reads either. The real library passes both to
    /// the native tag as its plc and protocol attributes. Here only Path decides whether a request
    /// goes through Unconnected Send.
    /// </summary>
    public PlcType PlcType { get; set; }
    public Protocol? Protocol { get; set; }
    public int ElementSize { get; set; }
    public int ElementCount { get; set; } = 1;
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(5);

    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private uint _session;
    private ushort _typeCode;
    private byte[] _buffer = [];

    /// <summary>True once Initialize has succeeded, until Dispose.</summary>
    public bool IsInitialized { get; private set; }

    /// <summary>Opens the session and reads the tag once, so a bad tag or PLC fails here. A tag is
    /// initialised once; a second call throws.</summary>
    public void Initialize()
    {
        if (IsInitialized) throw new InvalidOperationException("Already initialized");
        Close();
        _buffer = new byte[ElementSize * ElementCount];
        int ms = (int)Timeout.TotalMilliseconds;
        _tcp = new TcpClient { ReceiveTimeout = ms, SendTimeout = ms };
        using (var cts = new CancellationTokenSource(Timeout))
        {
            // The stub always dials port 44818, whatever Gateway holds. The real library also
            // accepts a port written into the gateway as ip:port.
            try { _tcp.ConnectAsync(Gateway, EipPort, cts.Token).AsTask().GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { throw new TimeoutException($"connect to {Gateway}:{EipPort} timed out"); }
        }
        _stream = _tcp.GetStream();
        Exchange(RegisterSession, [1, 0, 0, 0]);   // protocol version 1, options 0
        Read();
        IsInitialized = true;
    }

    public void Read()
    {
        var data = new byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(data, (ushort)ElementCount);
        var reply = Cip(ReadTag, data);
        _typeCode = BinaryPrimitives.ReadUInt16LittleEndian(reply);
        var value = reply.AsSpan(2);
        value[..Math.Min(value.Length, _buffer.Length)].CopyTo(_buffer);
    }

    public void Write()
    {
        var data = new byte[4 + _buffer.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(data, _typeCode);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(2), (ushort)ElementCount);
        _buffer.CopyTo(data, 4);
        Cip(WriteTag, data);
    }

    public bool GetBit(int offset) => (_buffer[offset / 8] & (1 << (offset % 8))) != 0;
    public sbyte GetInt8(int offset) => (sbyte)_buffer[offset];
    public short GetInt16(int offset) => BinaryPrimitives.ReadInt16LittleEndian(_buffer.AsSpan(offset));
    public int GetInt32(int offset) => BinaryPrimitives.ReadInt32LittleEndian(_buffer.AsSpan(offset));
    public float GetFloat32(int offset) => BinaryPrimitives.ReadSingleLittleEndian(_buffer.AsSpan(offset));

    public void SetBit(int offset, bool value)
    {
        if (value) _buffer[offset / 8] |= (byte)(1 << (offset % 8));
        else _buffer[offset / 8] &= (byte)~(1 << (offset % 8));
    }
    public void SetInt8(int offset, sbyte value) => _buffer[offset] = (byte)value;
    public void SetInt16(int offset, short value) => BinaryPrimitives.WriteInt16LittleEndian(_buffer.AsSpan(offset), value);
    public void SetInt32(int offset, int value) => BinaryPrimitives.WriteInt32LittleEndian(_buffer.AsSpan(offset), value);
    public void SetFloat32(int offset, float value) => BinaryPrimitives.WriteSingleLittleEndian(_buffer.AsSpan(offset), value);

    /// <summary>Sends one CIP request for this tag; returns the reply data after the status.</summary>
    private byte[] Cip(byte service, byte[] data)
    {
        var request = CipRequest(service, SymbolicPath(Name), data);
        if (!string.IsNullOrEmpty(Path))
        {
            // Unconnected Send to the Connection Manager, routed along Path ("1,0" → 01 00).
            var route = Path.Split(',').Select(p => byte.Parse(p.Trim())).ToArray();
            var body = new List<byte> { 0x0A, 0xF0 };    // priority/time tick, timeout ticks
            body.AddRange(BitConverter.GetBytes((ushort)request.Length));
            body.AddRange(request);
            if (request.Length % 2 == 1) body.Add(0);
            body.Add((byte)((route.Length + 1) / 2));
            body.Add(0);
            body.AddRange(route);
            if (route.Length % 2 == 1) body.Add(0);
            request = CipRequest(UnconnectedSend, [0x20, 0x06, 0x24, 0x01], body.ToArray());
        }

        var rr = new List<byte>();
        rr.AddRange(new byte[4]);                                          // interface handle
        rr.AddRange(BitConverter.GetBytes((ushort)Math.Max(1, Timeout.TotalSeconds)));
        rr.AddRange(BitConverter.GetBytes((ushort)2));                     // item count
        rr.AddRange(new byte[4]);                                          // null address item
        rr.AddRange(BitConverter.GetBytes((ushort)0x00B2));
        rr.AddRange(BitConverter.GetBytes((ushort)request.Length));
        rr.AddRange(request);
        var reply = Exchange(SendRRData, rr.ToArray());

        // Skip interface handle, timeout, item count and the address item to the data item.
        int pos = 8;
        pos += 4 + BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(pos + 2));
        int length = BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(pos + 2));
        var cip = reply.AsSpan(pos + 4, length);
        if (cip[0] != (service | 0x80))
            throw new InvalidDataException($"unexpected CIP reply service 0x{cip[0]:X2}");
        if (cip[2] != 0)
            throw new InvalidOperationException($"CIP error 0x{cip[2]:X2} for tag {Name}");
        return cip[(4 + cip[3] * 2)..].ToArray();
    }

    private static byte[] CipRequest(byte service, byte[] path, byte[] data)
    {
        var r = new byte[2 + path.Length + data.Length];
        r[0] = service;
        r[1] = (byte)(path.Length / 2);
        path.CopyTo(r, 2);
        data.CopyTo(r, 2 + path.Length);
        return r;
    }

    /// <summary>ANSI symbolic segments, one per dot-separated part of the tag name.</summary>
    private static byte[] SymbolicPath(string name)
    {
        var path = new List<byte>();
        // Names are split only at dots, and each part goes out as one symbolic segment. An array
        // index such as [3] is therefore sent as characters, while the real library turns indexes
        // into element segments.
        foreach (var part in name.Split('.'))
        {
            var chars = Encoding.ASCII.GetBytes(part);
            path.Add(0x91);
            path.Add((byte)chars.Length);
            path.AddRange(chars);
            if (chars.Length % 2 == 1) path.Add(0);
        }
        return path.ToArray();
    }

    /// <summary>One encapsulation command and its reply; returns the reply's data.</summary>
    private byte[] Exchange(ushort command, byte[] data)
    {
        var stream = _stream ?? throw new IOException("no session");
        var packet = new byte[24 + data.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(packet, command);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2), (ushort)data.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(4), _session);
        data.CopyTo(packet, 24);
        stream.Write(packet);
        if (command == UnRegisterSession) return [];

        var header = new byte[24];
        stream.ReadExactly(header);
        var reply = new byte[BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2))];
        stream.ReadExactly(reply);
        uint status = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8));
        if (status != 0)
            throw new InvalidOperationException($"EtherNet/IP encapsulation status 0x{status:X}");
        if (command == RegisterSession)
            _session = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
        return reply;
    }

    private void Close()
    {
        try { if (_session != 0) Exchange(UnRegisterSession, []); } catch { }
        _session = 0;
        IsInitialized = false;
        _stream?.Dispose();
        _tcp?.Dispose();
        _stream = null;
        _tcp = null;
    }

    public void Dispose() => Close();
}
