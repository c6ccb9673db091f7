using WhiskerHmiService.Arena;

namespace WhiskerHmiService.Drivers;

/// <summary>
/// EtherNet/IP driver for the PLCs on the HMI PC's link. PLC access is symbolic
/// tag reads/writes via libplctag. Reads land in the local Arena holding area
/// named by each mapping's LocalArena/LocalOffset; writable mappings also forward
/// local Arena writes back to the PLC (change-only).
///
/// Protocol notes:
/// - Tag names are symbolic, case-sensitive tags ("feed_rate_set_ppm").
///   Controller-qualified UDT members pass through unchanged: "Controller:CTRL.Member".
/// - The gateway path "1,0" is the CIP path to the CPU in slot 0 — the default for
///   the Logix family; DeviceConfig.CipPath overrides per device.
/// </summary>
public class EthernetIpDriver : IDisposable, IDeviceHealth
{
    // Local Arena area IDs.
    private const byte AreaMb = ArenaManager.LocalAreaIds.MB;
    /// <summary>
    /// Area IDs must match the IDs ArenaManager writes use, since forwarded write events are
    /// matched on (ArenaId, Offset).
    /// </summary>
    private const byte AreaMw = ArenaManager.LocalAreaIds.MW;
    private const byte AreaMr = ArenaManager.LocalAreaIds.MR;
    private const byte AreaMd = ArenaManager.LocalAreaIds.MD;

    private readonly ArenaManager _arena;
    private readonly DeviceConfig _config;
    private readonly ILogger _logger;

    /// <summary>One PLC tag bound to its local Arena holding register.</summary>
    private sealed class Handle
    {
        public required EipTagMapping Map;
        public libplctag.Tag? Tag;
        public byte LocalAreaId;            // resolved local area ID
        public bool Faulted;                // set by last I/O error, cleared by a successful read
    }

    private readonly List<Handle> _handles = new();
    // Writable bindings keyed by local area and offset.
    private readonly Dictionary<(byte Area, int Offset), Handle> _writable = new();
    // Last value read or written, per handle — change-only forwarding.
    private readonly Dictionary<Handle, int> _shadowInt = new();
    private readonly Dictionary<Handle, float> _shadowFloat = new();
    private readonly Dictionary<Handle, bool> _shadowBool = new();

    private bool _connected;
    private int _pollCount;
    private int _consecutiveErrors;
    private DateTime _nextConnectAttempt = DateTime.MinValue;

    public string DeviceName => _config.Name;
    public string Ip => _config.Ip;
    public int Port => _config.Port;
    public string LastError { get; private set; } = "";
    public bool IsConnected => _connected;

    // ---- Health surface, driven by Poll() below ----
    public DateTime? LastSuccessUtc { get; private set; }
    public int ErrorType { get; private set; }   // HealthError codes; 0 = none

    public EthernetIpDriver(ArenaManager arena, DeviceConfig config, ILogger logger)
    {
        _arena = arena;
        _config = config;
        _logger = logger;

        foreach (var m in config.Tags)
        {
            byte? area = LocalAreaIdFor(m.LocalArena);
            if (area is null)
            {
                logger.LogWarning("EIP {Name}: tag '{Tag}' has unknown local arena '{Arena}' — skipped",
                    config.Name, m.PlcTag, m.LocalArena);
                continue;
            }

            var h = new Handle { Map = m, LocalAreaId = area.Value };
            _handles.Add(h);
            // Skipped mappings get no handle, so they are neither read nor written.
            if (m.Writeable) _writable[(area.Value, m.LocalOffset)] = h;
        }
    }

    /// <summary>Local Arena area-ID for a named area.</summary>
    private static byte? LocalAreaIdFor(string arena) => arena.ToLowerInvariant() switch
    {
        "mb" => AreaMb,
        "mw" => AreaMw,
        "md" => AreaMd,
        "mf" or "mr" => AreaMr,
        _ => null,
    };

    /// <summary>libplctag PLC type for a configured PlcType name; unknown names fall back
    /// to the Logix family.</summary>
    private static libplctag.PlcType PlcTypeFor(string name) => (name ?? "").Trim().ToLowerInvariant() switch
    {
        "compactlogix" or "controllogix" or "logix" or "" => libplctag.PlcType.ControlLogix,
        // Micro800 (Micro820/Micro850)
        "micro800" or "micro820" or "micro850" => libplctag.PlcType.Micro800,
        // MicroLogix 1100/1400
        "micrologix" => libplctag.PlcType.MicroLogix,
        // SLC 500
        "slc500" or "slc" => libplctag.PlcType.Slc500,
        // PLC-5
        "plc5" => libplctag.PlcType.Plc5,
        // ControlLogix PCCC emulation
        "logixpccc" => libplctag.PlcType.LogixPccc,
        // Omron NJ/NX
        "omron" => libplctag.PlcType.Omron,
        _ => libplctag.PlcType.ControlLogix,
    };

    /// <summary>CIP routing path. Logix family and LogixPccc: the configured path, else
    /// the CPU in slot 0 ("1,0"). All other types: the configured path, else no path.</summary>
    private string? PathFor(libplctag.PlcType pt)
    {
        if (pt == libplctag.PlcType.ControlLogix || pt == libplctag.PlcType.LogixPccc)
            return string.IsNullOrWhiteSpace(_config.CipPath) ? "1,0" : _config.CipPath;
        // An explicit non-empty CipPath still passes through unchanged.
        return string.IsNullOrWhiteSpace(_config.CipPath) ? null : _config.CipPath;
    }

    /// <summary>Native atomic element width for a configured data type.</summary>
    private static int ElementSizeFor(string dataType) => dataType.ToUpperInvariant() switch
    {
        "BOOL" => 1,
        "SINT" => 1,
        "INT" => 2,
        "DINT" => 4,
        "REAL" => 4,
        _ => 4,
    };

    /// <summary>Attach to the PLC and create a tag handle for every mapping.</summary>
    public void Connect()
    {
        var plcType = PlcTypeFor(_config.PlcType);
        string? path = PathFor(plcType);
        int ok = 0;
        LastError = "";

        foreach (var h in _handles)
        {
            try
            {
                // Reconnect rebuilds every handle; disposing first avoids leaking the previous
                // native tag.
                h.Tag?.Dispose();
                h.Tag = new libplctag.Tag
                {
                    Name = h.Map.PlcTag,
                    Gateway = _config.Ip,
                    Path = path,
                    PlcType = plcType,
                    Protocol = libplctag.Protocol.ab_eip,
                    ElementSize = ElementSizeFor(h.Map.DataType),
                    ElementCount = 1,
                    Timeout = TimeSpan.FromMilliseconds(Math.Max(_config.TimeoutMs, 500)),
                };
                h.Tag.Initialize();
                h.Faulted = false;
                ok++;
            }
            catch (Exception ex)
            {
                h.Faulted = true;
                LastError = $"{h.Map.PlcTag}: {ex.Message}";
            }
        }

        // One initialised tag counts as connected; the failed ones are retried in Poll through
        // their Faulted flag.
        _connected = ok > 0;
        // Set on success too, so a later connection loss has at least this delay before the next
        // attempt.
        _nextConnectAttempt = DateTime.UtcNow.AddSeconds(5);
        if (_connected)
        {
            _consecutiveErrors = 0;
            _logger.LogInformation("EIP {Name}: connected to {Ip}:{Port} ({Plc}, path {Path}) — {Ok}/{Total} tags",
                _config.Name, _config.Ip, _config.Port, plcType, path ?? "none", ok, _handles.Count);
            if (ok < _handles.Count)
                _logger.LogWarning("EIP {Name}: {Bad} tag(s) failed to initialise; last error: {Err}",
                    _config.Name, _handles.Count - ok, LastError);
        }
        else
        {
            ErrorType = HealthError.ConnLost;
            _logger.LogWarning("EIP {Name}: could not reach {Ip} — {Err}", _config.Name, _config.Ip, LastError);
        }
    }

    /// <summary>Read every mapped tag into the local Arena and forward ready Arena writes.</summary>
    public void Poll()
    {
        if (!_connected)
        {
            // Retries are gated by _nextConnectAttempt, a fixed 5 s after each attempt;
            // HealthError.Backoff is not used here.
            if (DateTime.UtcNow >= _nextConnectAttempt) Connect();
            return;
        }

        int errorsThisPoll = 0;
        foreach (var h in _handles)
        {
            // A null Tag is skipped without counting as an error, so it cannot trigger the
            // all-failed path.
            if (h.Tag is null) continue;
            try
            {
                if (h.Faulted)
                {
                    // Recover tags that failed earlier once the PLC answers; a tag whose read failed
                    // is still initialised and only needs the read below.
                    if (!h.Tag.IsInitialized) h.Tag.Initialize();
                    h.Faulted = false;
                }
                h.Tag.Read();
                Publish(h);
            }
            catch (Exception ex)
            {
                errorsThisPoll++;
                h.Faulted = true;
                LastError = $"{h.Map.PlcTag}: {ex.Message}";
            }
        }
        _pollCount++;

        // Only a poll where every handle fails counts toward the three-in-a-row loss; one good tag
        // resets the count.
        if (errorsThisPoll == _handles.Count && _handles.Count > 0)
        {
            _consecutiveErrors++;
            if (_consecutiveErrors >= 3 && _connected)
            {
                // Every tag failed for three consecutive polls — connection is gone.
                _connected = false;
                ErrorType = HealthError.ConnLost;
                _nextConnectAttempt = DateTime.UtcNow.AddSeconds(5);
                _logger.LogWarning("EIP {Name}: lost connection to {Ip} — {Err}",
                    _config.Name, _config.Ip, LastError);
            }
            // An all-failed poll skips ForwardLocalWrites, so queued writes stay queued until a
            // poll with a success.
            return;
        }

        // Partial failures report Device, not connection loss.
        _consecutiveErrors = 0;
        ErrorType = errorsThisPoll > 0 ? HealthError.Device : HealthError.None;
        if (errorsThisPoll == 0) LastSuccessUtc = DateTime.UtcNow;

        // Logs on poll 1, 51, 101 and so on.
        if (_pollCount % 50 == 1)
            _logger.LogInformation("EIP {Name}: poll #{N}, {Ok}/{Total} tags ok", _config.Name, _pollCount, _handles.Count - errorsThisPoll, _handles.Count);

        // Runs after the reads, so queued writes land over the values just read and shadows hold
        // what the PLC now has.
        ForwardLocalWrites();
    }

    /// <summary>Read a handle's native value into its local Arena holding area.</summary>
    private void Publish(Handle h)
    {
        var tag = h.Tag!;
        var m = h.Map;
        switch (m.DataType.ToUpperInvariant())
        {
            case "BOOL":
                bool b = tag.GetBit(0);
                WriteLocal(h, boolValue: b);
                break;
            case "SINT":
                int sint = tag.GetInt8(0);
                WriteLocal(h, intValue: sint);
                break;
            case "INT":
                int i16 = tag.GetInt16(0);
                WriteLocal(h, intValue: i16);
                break;
            case "DINT":
                int i32 = tag.GetInt32(0);
                WriteLocal(h, intValue: i32);
                break;
            case "REAL":
                float f = tag.GetFloat32(0);
                WriteLocal(h, floatValue: f);
                break;
        }
    }

    /// <summary>
    /// Write a value into the local Arena area named by the mapping, using the
    /// value the datatype-appropriate way for that area. The value is what the PLC holds, so it is
    /// also the shadow the divergence pass compares that area against, whatever the tag's type;
    /// a value read is then not taken for a local change to push back.
    /// </summary>
    private void WriteLocal(Handle h, bool? boolValue = null, int? intValue = null, float? floatValue = null)
    {
        int off = h.Map.LocalOffset;
        switch (h.LocalAreaId)
        {
            case AreaMb:        // BOOL bits
                // Mixed types coerce: a number maps to a bit as nonzero, and a float is truncated
                // for integer areas, e.g. 2.9f gives 2.
                bool mb = boolValue ?? (intValue.GetValueOrDefault() != 0 || floatValue.GetValueOrDefault() != 0f);
                _arena.WriteMb(off, mb);
                _shadowBool[h] = mb;
                break;
            case AreaMw:        // 2-byte integers
                int mw = intValue ?? (boolValue == true ? 1 : (int)(floatValue ?? 0f));
                _arena.WriteMw(off, mw);
                _shadowInt[h] = mw;
                break;
            case AreaMd:        // 4-byte integers
                int md = intValue ?? (boolValue == true ? 1 : (int)(floatValue ?? 0f));
                _arena.WriteMd(off, md);
                _shadowInt[h] = md;
                break;
            case AreaMr:        // 4-byte floats
                // MR receives integers as floats; a DINT above 2^24 loses precision.
                float mr = floatValue ?? (boolValue == true ? 1f : (intValue ?? 0));
                _arena.WriteMr(off, mr);
                _shadowFloat[h] = mr;
                break;
        }
    }

    /// <summary>
    /// Forward queued Arena writes to writable PLC tags; unmatched events are requeued.
    /// Change-only: nothing queued and no local divergence → no traffic.
    /// </summary>
    private void ForwardLocalWrites()
    {
        if (_writable.Count == 0) return;

        // Budget is the queue length at entry, so requeued unmatched events are not dequeued again
        // in the same pass.
        int budget = _arena.WriteQueueCount;
        List<ArenaManager.WriteEvent>? unmatched = null;
        while (budget-- > 0 && _arena.TryDequeueWrite(out var w) && w is not null)
        {
            if (!_writable.TryGetValue((w.ArenaId, w.Offset), out var h))
            {
                (unmatched ??= new()).Add(w);
                continue;
            }
            // The event carries its value in its own area's slot only, the others being zero; a tag
            // of another type takes it converted, as the divergence pass below converts it.
            int ei = w.IntValue + (int)w.FloatValue + (w.BoolValue ? 1 : 0);
            WriteRemote(h, w.BoolValue || ei != 0 || w.FloatValue != 0f, ei, w.ArenaId == AreaMr ? w.FloatValue : ei);
            // Poll has just published the PLC's old value here; the written value replaces it so
            // the divergence pass below does not send the old value back.
            WriteLocal(h, w.BoolValue, w.IntValue, w.FloatValue);
        }
        if (unmatched is not null)
            foreach (var w in unmatched) _arena.RequeueWrite(w);

        // Push local values that differ from the last value seen on the PLC.
        foreach (var h in _writable.Values)
        {
            switch (h.LocalAreaId)
            {
                case AreaMb:
                    bool bv = _arena.ReadMb(h.Map.LocalOffset);
                    if (!_shadowBool.TryGetValue(h, out var os1) || os1 != bv)
                        WriteRemote(h, bv, bv ? 1 : 0, bv ? 1f : 0f);
                    break;
                case AreaMw:
                    int iv = _arena.ReadMw(h.Map.LocalOffset);
                    if (!_shadowInt.TryGetValue(h, out var os2) || os2 != iv)
                        WriteRemote(h, iv != 0, iv, iv);
                    break;
                case AreaMd:
                    int di = _arena.ReadMd(h.Map.LocalOffset);
                    if (!_shadowInt.TryGetValue(h, out var os3) || os3 != di)
                        WriteRemote(h, di != 0, di, di);
                    break;
                case AreaMr:
                    float f = _arena.ReadMr(h.Map.LocalOffset);
                    if (!_shadowFloat.TryGetValue(h, out var os4) || os4 != f)
                        WriteRemote(h, f != 0f, (int)f, f);
                    break;
            }
        }
    }

    /// <summary>Write a value to its PLC tag with the native datatype setter.</summary>
    private void WriteRemote(Handle h, bool b, int i, float f)
    {
        var tag = h.Tag;
        if (tag is null) return;
        try
        {
            switch (h.Map.DataType.ToUpperInvariant())
            {
                case "BOOL":
                    tag.SetBit(0, b);
                    // The shadow is set before Write, so a failed Write still marks the value as
                    // sent and it is not retried unless the local value changes again or a read
                    // refreshes the shadow.
                    _shadowBool[h] = b;
                    break;
                case "SINT":
                    // Values outside the native range wrap; 200 to SINT becomes -56, while the
                    // shadow keeps 200.
                    tag.SetInt8(0, (sbyte)i);
                    _shadowInt[h] = i;
                    break;
                case "INT":
                    tag.SetInt16(0, (short)i);
                    _shadowInt[h] = i;
                    break;
                case "DINT":
                    tag.SetInt32(0, i);
                    _shadowInt[h] = i;
                    break;
                case "REAL":
                    tag.SetFloat32(0, f);
                    _shadowFloat[h] = f;
                    break;
            }
            tag.Write();
        }
        catch (Exception ex)
        {
            LastError = $"write {h.Map.PlcTag}: {ex.Message}";
            _logger.LogWarning("EIP {Name}: write to '{Tag}' failed — {Err}",
                _config.Name, h.Map.PlcTag, ex.Message);
        }
    }

    public void Dispose()
    {
        foreach (var h in _handles)
        {
            try { h.Tag?.Dispose(); }
            catch { /* ignore */ }
            // Cleared so a later Poll or WriteRemote skips the handle instead of using a disposed
            // tag.
            h.Tag = null;
        }
        _connected = false;
    }
}
