// Stand-in for the FluentModbus package, which NuGet does not serve here: only the members that
// WhiskerHmiService's ModbusTcpDriver calls, speaking real Modbus TCP (function 0x03).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace FluentModbus;

/// <summary>Byte order of the values in the register data.</summary>
public enum ModbusEndianness
{
    BigEndian,
}

/// <summary>An exception answer from the device (function code | 0x80).</summary>
public class ModbusException : Exception
{
    public byte ExceptionCode { get; }

    public ModbusException(byte exceptionCode, string message) : base(message) => ExceptionCode = exceptionCode;
}

/// <summary>Modbus TCP client: one request at a time over one TCP connection.</summary>
public class ModbusTcpClient : IDisposable
{
    // Bounds the connect and each answer, so a device that stays silent surfaces as a timeout.
    private const int TimeoutMs = 1000;

    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private ushort _transactionId;

    public void Connect(IPEndPoint remoteEndpoint, ModbusEndianness endianness)
    {
        Disconnect();
        var tcp = new TcpClient { ReceiveTimeout = TimeoutMs, SendTimeout = TimeoutMs };
        using (var cts = new CancellationTokenSource(TimeoutMs))
        {
            try { tcp.ConnectAsync(remoteEndpoint, cts.Token).AsTask().GetAwaiter().GetResult(); }
            catch (OperationCanceledException)
            {
                tcp.Dispose();
                throw new TimeoutException($"connect to {remoteEndpoint} timed out");
            }
            catch
            {
                tcp.Dispose();
                throw;
            }
        }
        _tcp = tcp;
        _stream = tcp.GetStream();
    }

    /// <summary>Reads count values of T from the holding registers starting at startingAddress.</summary>
    public Span<T> ReadHoldingRegisters<T>(int unitIdentifier, int startingAddress, int count) where T : unmanaged
    {
        var stream = _stream ?? throw new InvalidOperationException("not connected");
        int size = Marshal.SizeOf<T>();
        int quantity = count * size / 2;

        var request = new byte[12];
        ushort tid = ++_transactionId;
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(0), tid);
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(2), 0);      // protocol id
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(4), 6);      // bytes after the length field
        request[6] = (byte)unitIdentifier;
        request[7] = 0x03;
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(8), (ushort)startingAddress);
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(10), (ushort)quantity);
        stream.Write(request);

        var mbap = new byte[7];
        stream.ReadExactly(mbap);
        int length = BinaryPrimitives.ReadUInt16BigEndian(mbap.AsSpan(4));
        if (BinaryPrimitives.ReadUInt16BigEndian(mbap) != tid || BinaryPrimitives.ReadUInt16BigEndian(mbap.AsSpan(2)) != 0 || length < 3)
            throw new InvalidDataException("invalid Modbus TCP answer header");
        var pdu = new byte[length - 1];
        stream.ReadExactly(pdu);

        if (pdu[0] == (0x03 | 0x80))
            throw new ModbusException(pdu[1], $"Modbus exception 0x{pdu[1]:X2} from unit {unitIdentifier}");
        if (pdu[0] != 0x03 || pdu[1] != quantity * 2 || pdu.Length < 2 + quantity * 2)
            throw new InvalidDataException("invalid Modbus read holding registers answer");

        var data = pdu.AsSpan(2, quantity * 2).ToArray();
        // Values arrive big-endian: turn each one around on a little-endian machine.
        if (BitConverter.IsLittleEndian)
            for (int i = 0; i + size <= data.Length; i += size)
                Array.Reverse(data, i, size);
        return MemoryMarshal.Cast<byte, T>(data.AsSpan());
    }

    public void Disconnect()
    {
        _stream?.Dispose();
        _tcp?.Dispose();
        _stream = null;
        _tcp = null;
    }

    public void Dispose() => Disconnect();
}
