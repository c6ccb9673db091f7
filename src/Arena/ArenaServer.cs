/*
 * Serves a binary TCP protocol that lets clients read and write the eight data areas of an
 * ArenaManager, and fetch status JSON and alert history from optional providers. StartAsync
 * accepts connections until cancelled, records each client in a shared list and runs HandleClient
 * for it on the thread pool. Every request starts with an 11-byte header of type, area id, offset
 * and count, written with BitConverter in host byte order; a write also carries a payload. Replies
 * reuse the same header layout, followed by their data. Dispose cancels the accept loop, disposes
 * each tracked client and stops the listener.
 */
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Sockets;
using WhiskerHmiService.Drivers;
using WhiskerHmiService.Historian;

namespace WhiskerHmiService.Arena;

public class ArenaServer : IDisposable
{
    private readonly ArenaManager _arena;
    private readonly ILogger<ArenaServer> _logger;
    /// <summary>
    /// When absent, a status request is answered with "[]".
    /// </summary>
    private readonly Func<string>? _statusJsonProvider;
    /// <summary>
    /// When absent, an alert history request is answered with an empty payload.
    /// </summary>
    private readonly Func<byte[]>? _alertHistoryProvider;
    /// <summary>
    /// Both stay null until StartAsync runs, which is why Dispose uses null-conditional calls on
    /// them.
    /// </summary>
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    // Protocol constants
    private const byte MSG_READ = 0x01;
    /// <summary>
    /// Each reply type is its request type plus one, so 0x01 is answered by 0x02 and 0x20 by 0x21.
    /// </summary>
    private const byte MSG_READ_RESP = 0x02;
    private const byte MSG_WRITE = 0x03;
    private const byte MSG_WRITE_ACK = 0x04;

    // Status/diagnostic protocol (0x10+)
    private const byte MSG_STATUS_REQ = 0x10;
    private const byte MSG_STATUS_RESP = 0x11;
    private const byte MSG_ALERT_HISTORY_REQ = 0x20;
    private const byte MSG_ALERT_HISTORY_RESP = 0x21;

    public ArenaServer(ArenaManager arena, ILogger<ArenaServer> logger, Func<string>? statusJsonProvider = null, Func<byte[]>? alertHistoryProvider = null)
    {
        _arena = arena;
        _logger = logger;
        _statusJsonProvider = statusJsonProvider;
        _alertHistoryProvider = alertHistoryProvider;
    }

    /// <summary>
    /// Runs until the caller's token or Dispose cancels the linked source. IPAddress.Parse needs an
    /// IP literal, so a host name throws before the listener starts.
    /// </summary>
    public async Task StartAsync(string host, int port, CancellationToken ct)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _listener = new TcpListener(IPAddress.Parse(host), port);
        _listener.Start();
        _logger.LogInformation("Arena server listening on {Host}:{Port}", host, port);

        while (!_cts.Token.IsCancellationRequested)
        {
            try
            {
                // Cancellation surfaces here as OperationCanceledException and ends the loop. Any
                // other accept error is logged and the loop tries again.
                var client = await _listener.AcceptTcpClientAsync(_cts.Token);
                lock (_clients) _clients.Add(client);
                _logger.LogInformation("Client connected from {Endpoint}", client.Client.RemoteEndPoint);
                // The handler task is not awaited, so a slow client does not hold up new accepts.
                // HandleClient catches its own non-cancellation errors.
                _ = Task.Run(() => HandleClient(client, _cts.Token));
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Accept error");
            }
        }
    }

    /// <summary>
    /// Shared by the accept loop, every handler and Dispose, so each access locks on the list
    /// itself.
    /// </summary>
    private readonly List<TcpClient> _clients = new();

    /// <summary>
    /// Handles one request per header until the peer closes, the token is cancelled or an exception
    /// is thrown. A header with any other type byte gets no reply and is skipped. The finally block
    /// always removes and disposes the client.
    /// </summary>
    private async Task HandleClient(TcpClient client, CancellationToken ct)
    {
        var stream = client.GetStream();
        var header = new byte[11]; // type(1) + areaId(2) + offset(4) + count(4)

        try
        {
            while (!ct.IsCancellationRequested && client.Connected)
            {
                if (!await ReadExactAsync(stream, header, ct))
                    break;

                // Header layout: byte 0 is the type, bytes 1-2 the area id, bytes 3-6 the offset
                // and bytes 7-10 the count.
                byte msgType = header[0];
                ushort areaId = BitConverter.ToUInt16(header, 1);
                int offset = BitConverter.ToInt32(header, 3);
                int count = BitConverter.ToInt32(header, 7);
                // A count past the area's size can never be served, and it would size the reply or
                // payload buffer; the client is dropped as for any request the area refuses.
                if ((msgType == MSG_READ || msgType == MSG_WRITE) && count > AreaSize(areaId))
                    throw new InvalidDataException($"count {count} is past the size of area {areaId}");

                // The reply echoes the request's area, offset and count, then appends ReadArea's
                // bytes. For example, 3 AI values give 12 data bytes and a 23-byte reply.
                if (msgType == MSG_READ)
                {
                    var response = ReadArea(areaId, offset, count);
                    var respHeader = new byte[11 + response.Length];
                    respHeader[0] = MSG_READ_RESP;
                    BitConverter.GetBytes(areaId).CopyTo(respHeader, 1);
                    BitConverter.GetBytes(offset).CopyTo(respHeader, 3);
                    BitConverter.GetBytes(count).CopyTo(respHeader, 7);
                    response.CopyTo(respHeader, 11);
                    await stream.WriteAsync(respHeader, ct);
                }
                else if (msgType == MSG_STATUS_REQ)
                {
                    // The area and offset fields are zero, and the count field holds the UTF-8
                    // byte length, so "[]" is sent with a count of 2. The client reads that many
                    // bytes after the header.
                    var statusJson = _statusJsonProvider?.Invoke() ?? "[]";
                    var jsonBytes = System.Text.Encoding.UTF8.GetBytes(statusJson);
                    var statusResp = new byte[11 + jsonBytes.Length];
                    statusResp[0] = MSG_STATUS_RESP;
                    BitConverter.GetBytes((ushort)0).CopyTo(statusResp, 1);
                    BitConverter.GetBytes(0).CopyTo(statusResp, 3);
                    BitConverter.GetBytes(jsonBytes.Length).CopyTo(statusResp, 7);
                    jsonBytes.CopyTo(statusResp, 11);
                    await stream.WriteAsync(statusResp, ct);
                }
                else if (msgType == MSG_ALERT_HISTORY_REQ)
                {
                    // Uses the same framing as the status reply, and the provider's bytes are sent
                    // unchanged.
                    var historyData = _alertHistoryProvider?.Invoke() ?? Array.Empty<byte>();
                    var histResp = new byte[11 + historyData.Length];
                    histResp[0] = MSG_ALERT_HISTORY_RESP;
                    BitConverter.GetBytes((ushort)0).CopyTo(histResp, 1);
                    BitConverter.GetBytes(0).CopyTo(histResp, 3);
                    BitConverter.GetBytes(historyData.Length).CopyTo(histResp, 7);
                    historyData.CopyTo(histResp, 11);
                    await stream.WriteAsync(histResp, ct);
                }
                else if (msgType == MSG_WRITE)
                {
                    // Read payload
                    int payloadSize = GetPayloadSize(areaId, count);
                    // The payload is sized by element width, so 5 MW values need 20 bytes. An
                    // unknown area needs 0 bytes, so nothing more is read from the stream.
                    var payload = new byte[payloadSize];
                    // If the stream closes partway through the payload, the connection ends and
                    // nothing is written.
                    if (!await ReadExactAsync(stream, payload, ct))
                        break;

                    // The ack goes out only after WriteArea returns. If it throws, the catch logs
                    // the error and drops the client.
                    WriteArea(areaId, offset, count, payload);

                    // Send ACK
                    var ack = new byte[11];
                    ack[0] = MSG_WRITE_ACK;
                    BitConverter.GetBytes(areaId).CopyTo(ack, 1);
                    BitConverter.GetBytes(offset).CopyTo(ack, 3);
                    BitConverter.GetBytes(count).CopyTo(ack, 7);
                    await stream.WriteAsync(ack, ct);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning("Client disconnected: {Error}", ex.Message);
        }
        finally
        {
            lock (_clients) _clients.Remove(client);
            client.Dispose();
        }
    }

    /// <summary>
    /// Each area's values are encoded at its wire width: bools at 1 byte, ints and floats at 4. An
    /// unknown area yields an empty array, so its reply is a bare header.
    /// </summary>
    private byte[] ReadArea(ushort areaId, int offset, int count)
    {
        return areaId switch
        {
            (ushort)ArenaArea.DI => BoolsToBytes(_arena.ReadDiBulk(offset, count)),
            (ushort)ArenaArea.DQ => BoolsToBytes(_arena.ReadDqBulk(offset, count)),
            (ushort)ArenaArea.AI => IntsToBytes(_arena.ReadAiBulk(offset, count)),
            (ushort)ArenaArea.AQ => IntsToBytes(_arena.ReadAqBulk(offset, count)),
            (ushort)ArenaArea.MB => BoolsToBytes(_arena.ReadMbBulk(offset, count)),
            (ushort)ArenaArea.MW => IntsToBytes(_arena.ReadMwBulk(offset, count)),
            (ushort)ArenaArea.MR => FloatsToBytes(_arena.ReadMrBulk(offset, count)),
            (ushort)ArenaArea.MD => IntsToBytes(_arena.ReadMdBulk(offset, count)),
            _ => Array.Empty<byte>()
        };
    }

    /// <summary>
    /// DI, DQ and AI are written in bulk. AQ is written one element at a time and is not queued.
    /// MB, MW, MR and MD write each element and also pass it to EnqueueWrite with its area byte. An
    /// unknown area writes nothing, but the caller still sends an ack.
    /// </summary>
    private void WriteArea(ushort areaId, int offset, int count, byte[] payload)
    {
        switch (areaId)
        {
            case (ushort)ArenaArea.DI:
                _arena.WriteDiBulk(offset, BytesToBools(payload, count));
                break;
            case (ushort)ArenaArea.DQ:
                _arena.WriteDqBulk(offset, BytesToBools(payload, count));
                break;
            case (ushort)ArenaArea.AI:
                _arena.WriteAiBulk(offset, BytesToInts(payload, count));
                break;
            case (ushort)ArenaArea.AQ:
                var aqInts = BytesToInts(payload, count);
                for (int i = 0; i < count; i++) _arena.WriteAq(offset + i, aqInts[i]);
                break;
            case (ushort)ArenaArea.MB:
                var mbBools = BytesToBools(payload, count);
                for (int i = 0; i < count; i++)
                {
                    _arena.WriteMb(offset + i, mbBools[i]);
                    _arena.EnqueueWrite((byte)ArenaArea.MB, offset + i, mbBools[i]);
                }
                break;
            case (ushort)ArenaArea.MW:
                var mwInts = BytesToInts(payload, count);
                for (int i = 0; i < count; i++)
                {
                    _arena.WriteMw(offset + i, mwInts[i]);
                    _arena.EnqueueWrite((byte)ArenaArea.MW, offset + i, mwInts[i]);
                }
                break;
            case (ushort)ArenaArea.MR:
                var mrFloats = BytesToFloats(payload, count);
                for (int i = 0; i < count; i++)
                {
                    _arena.WriteMr(offset + i, mrFloats[i]);
                    _arena.EnqueueWrite((byte)ArenaArea.MR, offset + i, mrFloats[i]);
                }
                break;
            case (ushort)ArenaArea.MD:
                var mdInts = BytesToInts(payload, count);
                for (int i = 0; i < count; i++)
                {
                    _arena.WriteMd(offset + i, mdInts[i]);
                    _arena.EnqueueWrite((byte)ArenaArea.MD, offset + i, mdInts[i]);
                }
                break;
        }
    }

    /// <summary>
    /// Bounds count only, before a read or write.
    /// </summary>
    private int AreaSize(ushort areaId) => areaId switch
    {
        (ushort)ArenaArea.DI => _arena.DiSize,
        (ushort)ArenaArea.DQ => _arena.DqSize,
        (ushort)ArenaArea.AI => _arena.AiSize,
        (ushort)ArenaArea.AQ => _arena.AqSize,
        (ushort)ArenaArea.MB => _arena.MbSize,
        (ushort)ArenaArea.MW => _arena.MwSize,
        (ushort)ArenaArea.MR => _arena.MrSize,
        (ushort)ArenaArea.MD => _arena.MdSize,
        _ => int.MaxValue,  // an unknown area reads and writes nothing
    };

    /// <summary>
    /// These widths must match the converters that ReadArea and WriteArea use, or payload and value
    /// count drift apart.
    /// </summary>
    private int GetPayloadSize(ushort areaId, int count) => areaId switch
    {
        (ushort)ArenaArea.DI or (ushort)ArenaArea.DQ or (ushort)ArenaArea.MB => count, // bools: 1 byte each
        (ushort)ArenaArea.AI or (ushort)ArenaArea.AQ or (ushort)ArenaArea.MW or (ushort)ArenaArea.MD => count * 4, // ints: 4 bytes each
        (ushort)ArenaArea.MR => count * 4, // float: 4 bytes each
        _ => 0
    };

    // === Wire conversion helpers (little-endian, matches x64) ===

    private static byte[] BoolsToBytes(bool[] bools)
    {
        // Each bool becomes one byte, 1 for true and 0 for false.
        var r = new byte[bools.Length];
        for (int i = 0; i < bools.Length; i++)
            r[i] = bools[i] ? (byte)1 : (byte)0;
        return r;
    }

    private static bool[] BytesToBools(byte[] bytes, int count)
    {
        var r = new bool[count];
        // Any nonzero byte reads as true. Slots past the end of the payload stay false.
        for (int i = 0; i < count && i < bytes.Length; i++)
            r[i] = bytes[i] != 0;
        return r;
    }

    private static byte[] IntsToBytes(int[] ints)
    {
        var r = new byte[ints.Length * 4];
        // BlockCopy copies raw memory, so bytes come out in host order; on little-endian hardware,
        // 1 becomes 01 00 00 00.
        Buffer.BlockCopy(ints, 0, r, 0, r.Length);
        return r;
    }

    private static int[] BytesToInts(byte[] bytes, int count)
    {
        var r = new int[count];
        // Copying only the smaller of the two lengths keeps the copy inside both arrays. Ints the
        // payload does not cover stay 0.
        Buffer.BlockCopy(bytes, 0, r, 0, Math.Min(bytes.Length, count * 4));
        return r;
    }

    private static byte[] FloatsToBytes(float[] floats)
    {
        var r = new byte[floats.Length * 4];
        Buffer.BlockCopy(floats, 0, r, 0, r.Length);
        return r;
    }

    private static float[] BytesToFloats(byte[] bytes, int count)
    {
        var r = new float[count];
        // Works like BytesToInts: floats the payload does not cover stay 0.
        Buffer.BlockCopy(bytes, 0, r, 0, Math.Min(bytes.Length, count * 4));
        return r;
    }

    /// <summary>
    /// ReadAsync may return fewer bytes than asked, so it loops. A zero-byte read means the peer
    /// closed, and it returns false with the buffer only partly filled.
    /// </summary>
    private static async Task<bool> ReadExactAsync(NetworkStream stream, byte[] buffer, CancellationToken ct)
    {
        int totalRead = 0;
        while (totalRead < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(totalRead, buffer.Length - totalRead), ct);
            if (read == 0) return false;
            totalRead += read;
        }
        return true;
    }

    public void Dispose()
    {
        // Cancelling first ends the accept loop, and handlers see cancellation instead of logging
        // a disconnect.
        _cts?.Cancel();
        // A copy, since each disposed client's handler removes itself from the list.
        TcpClient[] clients;
        lock (_clients) clients = _clients.ToArray();
        foreach (var c in clients) c.Dispose();
        _listener?.Stop();
    }
}
