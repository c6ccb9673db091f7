using System.Net.Sockets;
using WhiskerHmiService.Arena;
using WhiskerHmiService.Historian;

namespace WhiskerHmiService.Drivers;

/// <summary>
/// ARENA TCP driver implementing IDeviceHealth: links to a remote panel's ARENA server,
/// plain or over NexusSec TLS, as a REMOTE_HMI client.
///
///   POLL:
///     READs each %I/%Q mapping from the remote panel and writes it into the
///     same area of the local arena (a read-only link, like the Modbus driver).
///
///   CONNECTION HEALTH:
///     As ModbusTcpDriver: a failed connect is classified and retried after a
///     backoff; a failed poll marks the link lost and tries one reconnect at once.
/// </summary>
public class ArenaTcpDriver : IDisposable, IDeviceHealth
{
    // Protocol constants, the client side of ArenaServer's.
    private const byte MSG_READ = 0x01;
    private const byte MSG_READ_RESP = 0x02;
    private const byte MSG_ALERT_HISTORY_REQ = 0x20;
    private const byte MSG_ALERT_HISTORY_RESP = 0x21;
    private const byte MSG_REGISTER = 0x30;
    private const byte MSG_REGISTER_ACK = 0x31;
    private const ushort ROLE_REMOTE_HMI = 1;

    private readonly ArenaManager _arena;
    private readonly DeviceConfig _config;
    private readonly ILogger _logger;
    /// <summary>
    /// The poll loop and the ARENA server's alert history request share the link, so each
    /// request and its answer run under this lock.
    /// </summary>
    private readonly object _linkLock = new();
    private TcpClient? _tcp;
    private Stream? _stream;
    private bool _connected;

    // ── IDeviceHealth implementation ───────────────────────

    public string DeviceName => _config.Name;
    public bool IsConnected => _connected;
    public DateTime? LastSuccessUtc { get; private set; }
    public int ErrorType { get; private set; }
    public string LastError { get; private set; } = "";
    public string Ip => _config.Ip;
    public int Port => _config.Port;

    // ── Backoff ────────────────────────────────────────────
    int _connectFailures;
    DateTime _nextConnectAttempt = DateTime.MinValue;

    public ArenaTcpDriver(ArenaManager arena, DeviceConfig config, ILogger logger)
    {
        _arena = arena;
        _config = config;
        _logger = logger;
    }

    /// <summary>Opens the link and registers as REMOTE_HMI; connected only after the ack.</summary>
    public void Connect()
    {
        lock (_linkLock)
        {
            Close();
            try
            {
                // The identity loads on every connect, so one installed later is used without a restart.
                var tls = _config.Tls ? ArenaTls.Load(_config, _logger) : null;
                _tcp = new TcpClient { ReceiveTimeout = _config.TimeoutMs, SendTimeout = _config.TimeoutMs };
                using (var cts = new CancellationTokenSource(_config.TimeoutMs))
                {
                    try { _tcp.ConnectAsync(_config.Ip, _config.Port, cts.Token).AsTask().GetAwaiter().GetResult(); }
                    catch (OperationCanceledException)
                    {
                        throw new TimeoutException($"connect to {_config.Ip}:{_config.Port} timed out after {_config.TimeoutMs} ms");
                    }
                }
                _stream = tls is null ? _tcp.GetStream() : tls.Wrap(_tcp.GetStream(), _config.Ip);

                Send(MSG_REGISTER, ROLE_REMOTE_HMI, 0, 0);
                var ack = ReadExact(11);
                if (ack[0] != MSG_REGISTER_ACK)
                    throw new InvalidDataException($"REGISTER answered with type 0x{ack[0]:X2}, not REGISTER_ACK");

                _connected = true;
                _connectFailures = 0;
                ErrorType = HealthError.None;
                LastError = "";
                _logger.LogInformation("ArenaTCP {Name}: registered as REMOTE_HMI at {Ip}:{Port}{Tls}",
                    _config.Name, _config.Ip, _config.Port, tls is null ? "" : " (TLS)");
            }
            catch (Exception ex)
            {
                Close();
                ScheduleRetry(ex);
                _logger.LogWarning("ArenaTCP {Name}: failed to connect: {Error} (retry in {Secs}s)",
                    _config.Name, ex.Message, (_nextConnectAttempt - DateTime.UtcNow).TotalSeconds.ToString("F0"));
            }
        }
    }

    /// <summary>Poll cycle — reads every mapped remote point into the local arena.</summary>
    public void Poll()
    {
        if (!_connected)
        {
            if (DateTime.UtcNow >= _nextConnectAttempt)
                Connect();
            return;
        }

        try
        {
            lock (_linkLock)
            {
                var offsets = _config.ArenaOffsets;
                foreach (var m in _config.Mappings)
                {
                    bool bit = m.Type == "bit";
                    var area = m.Arena == "%I" ? (bit ? ArenaArea.DI : ArenaArea.AI)
                                               : (bit ? ArenaArea.DQ : ArenaArea.AQ);
                    // Bits address as "%In.b" does: byte*8+bit when a bit is given.
                    int remote = bit && m.RemoteBit is { } rb ? m.RemoteOffset * 8 + rb : m.RemoteOffset;
                    int local = bit && m.LocalBit is { } lb ? m.LocalOffset * 8 + lb : m.LocalOffset;

                    var value = Request(MSG_READ, (ushort)area, remote, 1, MSG_READ_RESP, bit ? 1 : 4);
                    switch (area)
                    {
                        case ArenaArea.DI: _arena.WriteDi(offsets.Di + local, value[0] != 0); break;
                        case ArenaArea.DQ: _arena.WriteDq(offsets.Dq + local, value[0] != 0); break;
                        case ArenaArea.AI: _arena.WriteAi(offsets.Ai + local, BitConverter.ToInt32(value)); break;
                        case ArenaArea.AQ: _arena.WriteAq(offsets.Aq + local, BitConverter.ToInt32(value)); break;
                    }
                }
            }

            // Health is updated only after the whole pass finishes without an exception.
            LastSuccessUtc = DateTime.UtcNow;
            ErrorType = HealthError.None;
            LastError = "";
        }
        catch (Exception ex)
        {
            MarkLost(ex);
            _connectFailures = 0;
            Connect();
        }
    }

    /// <summary>The remote panel's alert history, or nothing when the link is down or fails.</summary>
    public byte[] ReadRemoteAlertHistory()
    {
        lock (_linkLock)
        {
            if (!_connected) return [];
            try { return Request(MSG_ALERT_HISTORY_REQ, 0, 0, 0, MSG_ALERT_HISTORY_RESP, 0); }
            catch (Exception ex)
            {
                MarkLost(ex);
                return [];
            }
        }
    }

    /// <summary>
    /// One request and its answer. The answer's payload is count × itemSize bytes, or count bytes
    /// when itemSize is 0 (the alert history carries its length in the count field).
    /// </summary>
    private byte[] Request(byte type, ushort areaId, int offset, int count, byte answer, int itemSize)
    {
        Send(type, areaId, offset, count);
        var header = ReadExact(11);
        if (header[0] != answer)
            throw new InvalidDataException($"expected answer 0x{answer:X2}, got 0x{header[0]:X2}");
        int answerCount = BitConverter.ToInt32(header, 7);
        return ReadExact(itemSize == 0 ? answerCount : answerCount * itemSize);
    }

    private void Send(byte type, ushort areaId, int offset, int count)
    {
        var header = new byte[11];
        header[0] = type;
        BitConverter.GetBytes(areaId).CopyTo(header, 1);
        BitConverter.GetBytes(offset).CopyTo(header, 3);
        BitConverter.GetBytes(count).CopyTo(header, 7);
        _stream!.Write(header);
        _stream.Flush();
    }

    private byte[] ReadExact(int length)
    {
        var buffer = new byte[length];
        _stream!.ReadExactly(buffer);
        return buffer;
    }

    /// <summary>Only the transition to disconnected is logged, as in ModbusTcpDriver.</summary>
    private void MarkLost(Exception ex)
    {
        if (!_connected) return;
        _connected = false;
        ErrorType = HealthError.Classify(ex);
        LastError = ex.Message;
        _logger.LogWarning("ArenaTCP {Name}: lost link: {Error}", _config.Name, ex.Message);
    }

    private void ScheduleRetry(Exception ex)
    {
        _connected = false;
        ErrorType = HealthError.Classify(ex);
        LastError = ex.Message;
        _connectFailures++;
        _nextConnectAttempt = DateTime.UtcNow + HealthError.Backoff(_connectFailures);
    }

    private void Close()
    {
        try { _stream?.Dispose(); } catch { }
        _tcp?.Dispose();
        _stream = null;
        _tcp = null;
    }

    public void Dispose()
    {
        lock (_linkLock)
        {
            _connected = false;
            Close();
        }
    }
}
