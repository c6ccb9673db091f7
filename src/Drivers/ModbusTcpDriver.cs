using WhiskerHmiService.Arena;
using Microsoft.Extensions.Logging;
using FluentModbus;
using System.Net;

namespace WhiskerHmiService.Drivers;

/// <summary>
/// Modbus TCP driver implementing IDeviceHealth.
///
///   POLL:
///     Reads the configured holding register range in one request,
///     decodes each mapped register and writes it into the arena
///     (di/dq as bit or non-zero word, ai/aq as raw value).
///
///   CONNECTION HEALTH:
///     On a failed connect the error is classified and the next attempt
///     is delayed by a backoff that grows with each consecutive failure.
///     On a poll exception the device is marked disconnected, the error is
///     recorded in ErrorType/LastError and an immediate reconnect is tried.
/// </summary>
public class ModbusTcpDriver : IDisposable, IDeviceHealth
{
    /// <summary>
    /// Every arena write from the decode loop takes the arena's write lock, so one poll takes it
    /// once per mapped register.
    /// </summary>
    private readonly ArenaManager _arena;
    private readonly ILogger _logger;
    private readonly DeviceConfig _config;
    private ModbusTcpClient? _client;
    private bool _connected;

    // ── Holding register cache ─────────────────────────────
    private ushort[]? _hrCache;
    private int _hrMaxAddr;
    /// <summary>
    /// Starts at int.MaxValue so the first holding register always lowers it. With no holding
    /// registers it stays above _hrMaxAddr and Poll skips the read.
    /// </summary>
    private int _hrMinAddr = int.MaxValue;
    private int _pollCount;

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

    public ModbusTcpDriver(ArenaManager arena, DeviceConfig config, ILogger logger)
    {
        _arena = arena;
        _config = config;
        _logger = logger;

        // Determine HR range
        foreach (var reg in config.Registers)
        {
            if (reg.Table != "holding") continue;
            if (reg.Addr < _hrMinAddr) _hrMinAddr = reg.Addr;
            // Every type counts as one register wide, so _hrMaxAddr is one past the highest mapped
            // address.
            int width = reg.Type == "uint16" || reg.Type == "int16" ? 1 : 1;
            int end = reg.Addr + width;
            if (end > _hrMaxAddr) _hrMaxAddr = end;
        }
    }

    public void Connect()
    {
        try
        {
            _client = new ModbusTcpClient();
            _client.Connect(new IPEndPoint(IPAddress.Parse(_config.Ip), _config.Port), ModbusEndianness.BigEndian);
            _connected = true;
            _connectFailures = 0;
            ErrorType = HealthError.None;
            LastError = "";
            _logger.LogInformation("Connected to {Name} at {Ip}:{Port}", _config.Name, _config.Ip, _config.Port);
        }
        catch (Exception ex)
        {
            _connected = false;
            ScheduleRetry(ex);
            // Logs the time left until _nextConnectAttempt, rounded to whole seconds.
            _logger.LogWarning("Failed to connect to {Name}: {Error} (retry in {Secs}s)",
                _config.Name, ex.Message, (_nextConnectAttempt - DateTime.UtcNow).TotalSeconds.ToString("F0"));
        }
    }

    /// <summary>Poll cycle — reads holding registers and writes the decoded values to the arena.</summary>
    public void Poll()
    {
        // While disconnected, a poll does nothing unless the backoff set by ScheduleRetry has
        // elapsed.
        if (_client == null || !_connected)
        {
            if (DateTime.UtcNow >= _nextConnectAttempt)
                TryReconnect();
            return;
        }

        try
        {
            int slaveId = _config.SlaveId;

            // Read holding registers
            if (_hrMinAddr < _hrMaxAddr)
            {
                // Registers mapped at 100 and 104 give min 100 and max 105, so count is 5 and
                // cache indices run 0 to 4. Unmapped addresses inside the range are still read.
                int count = _hrMaxAddr - _hrMinAddr;
                // Registers are read as short and cast to ushort, which keeps the bit pattern, so
                // a device value of -1 becomes 65535.
                var data = _client.ReadHoldingRegisters<short>(slaveId, _hrMinAddr, count);
                // A new array is built on each successful read, so the cache holds only the latest
                // response.
                _hrCache = new ushort[count];
                for (int i = 0; i < data.Length; i++) _hrCache[i] = (ushort)data[i];
            }

            _pollCount++;
            // Logs polls 1, 11, 21 and so on, which keeps the raw dump out of every cycle.
            if (_pollCount % 10 == 1 && _hrCache != null)
            {
                _logger.LogInformation("MODBUS {Name} poll #{Count}: hrRange={Min}-{Max} raw=[{Data}] regs={RegCount}",
                    _config.Name, _pollCount, _hrMinAddr, _hrMaxAddr,
                    string.Join(",", _hrCache.Select(v => v.ToString())),
                    _config.Registers.Count);
            }

            // Decode and write to arena.
            foreach (var reg in _config.Registers)
            {
                if (reg.Table != "holding" || _hrCache == null) continue;
                // The index is relative to the start of the block read. Registers that fall
                // outside it are skipped, not treated as errors.
                int idx = reg.Addr - _hrMinAddr;
                if (idx < 0 || idx >= _hrCache.Length) continue;

                ushort raw = _hrCache[idx];
                switch (reg.Arena)
                {
                    case "di":
                        if (reg.Bit.HasValue)
                            _arena.WriteDi(reg.ArenaOffset, (raw & (1 << reg.Bit.Value)) != 0);
                        else
                            _arena.WriteDi(reg.ArenaOffset, raw != 0);
                        break;
                    case "dq":
                        if (reg.Bit.HasValue)
                            _arena.WriteDq(reg.ArenaOffset, (raw & (1 << reg.Bit.Value)) != 0);
                        else
                            _arena.WriteDq(reg.ArenaOffset, raw != 0);
                        break;
                    case "ai":
                        // raw is unsigned, so analog values land in 0..65535 and are never
                        // negative.
                        _arena.WriteAi(reg.ArenaOffset, raw);
                        break;
                    case "aq":
                        _arena.WriteAq(reg.ArenaOffset, raw);
                        break;
                }
            }

            // Health is updated only after the whole decode pass finishes without an exception.
            LastSuccessUtc = DateTime.UtcNow;
            ErrorType = HealthError.None;
            LastError = "";
        }
        catch (Exception ex)
        {
            // Only the transition from connected to disconnected is logged and classified, so
            // repeated failures don't repeat the warning.
            if (_connected)
            {
                _connected = false;
                ErrorType = HealthError.Classify(ex);
                LastError = ex.Message;
                _logger.LogWarning("Lost connection to {Name}: {Error}", _config.Name, ex.Message);
            }
            _connectFailures = 0;
            TryReconnect();
            // A reconnect that succeeds at once clears the error; the poll's own error stands until
            // a poll succeeds, so health still reports it.
            if (_connected) { ErrorType = HealthError.Classify(ex); LastError = ex.Message; }
        }
    }

    private void TryReconnect()
    {
        // Disconnect errors are swallowed so that a broken socket still allows the connect attempt
        // below.
        try { _client?.Disconnect(); } catch { }
        try
        {
            // Reuses the existing client instance when there is one, and creates one only after a
            // failed first Connect left none.
            _client ??= new ModbusTcpClient();
            _client.Connect(new IPEndPoint(IPAddress.Parse(_config.Ip), _config.Port), ModbusEndianness.BigEndian);
            _connected = true;
            _connectFailures = 0;
            ErrorType = HealthError.None;
            LastError = "";
            _logger.LogInformation("Reconnected to {Name}", _config.Name);
        }
        catch (Exception ex)
        {
            _connected = false;
            ScheduleRetry(ex);
        }
    }

    /// <summary>
    /// Each consecutive failure raises the count passed to Backoff, which is 1 on the first
    /// failure. Only a successful connect resets it to 0.
    /// </summary>
    private void ScheduleRetry(Exception ex)
    {
        ErrorType = HealthError.Classify(ex);
        LastError = ex.Message;
        _connectFailures++;
        _nextConnectAttempt = DateTime.UtcNow + HealthError.Backoff(_connectFailures);
    }

    /// <summary>
    /// Disconnect errors are ignored so that Dispose always reaches the client's own Dispose.
    /// </summary>
    public void Dispose()
    {
        try { _client?.Disconnect(); } catch { }
        _client?.Dispose();
    }
}
