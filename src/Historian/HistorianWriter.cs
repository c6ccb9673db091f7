using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using Microsoft.Extensions.Logging;
using WhiskerHmiService.Arena;

namespace WhiskerHmiService.Historian;

/// <summary>
/// Tag definition for the historian: name, arena area, offset.
/// </summary>
public class HistorianTag
{
    public string Name { get; set; } = "";
    public ArenaArea Area { get; set; }
    public int Offset { get; set; }
}

/// <summary>
/// Configuration for InfluxDB historian.
/// </summary>
public class HistorianConfig
{
    public string Url { get; set; } = "http://localhost:8086";
    public string Token { get; set; } = "";
    public string Org { get; set; } = "whisker";
    public string Bucket { get; set; } = "tags";
    public int IntervalMs { get; set; } = 1000;
    public int RetentionDays { get; set; } = 60;
}

/// <summary>
/// Historian writer: reads tags from ArenaManager at a configurable interval
/// and writes them to InfluxDB using line protocol.
/// 
/// Tags are loaded from symbols.json. Each tag's address is parsed to
/// determine which arena area and offset to read.
/// </summary>
public class HistorianWriter : IDisposable
{
    private readonly ArenaManager _arena;
    private readonly HistorianConfig _config;
    private readonly List<HistorianTag> _tags;
    private readonly ILogger<HistorianWriter> _logger;
    private readonly HttpClient _httpClient;

    private CancellationTokenSource? _cts;
    private Task? _task;

    public HistorianWriter(
        ArenaManager arena,
        HistorianConfig config,
        List<HistorianTag> tags,
        ILogger<HistorianWriter> logger)
    {
        _arena = arena;
        _config = config;
        _tags = tags;
        _logger = logger;
        _httpClient = new HttpClient();
        // The token is baked into the default headers here, so later changes to _config.Token do
        // not affect requests.
        _httpClient.DefaultRequestHeaders.Add("Authorization", $"Token {_config.Token}");
    }

    public void Start(CancellationToken externalToken)
    {
        // Linked source lets Dispose stop the loop even when the external token is never
        // cancelled.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
        _task = Task.Run(() => RunLoop(_cts.Token));
        _logger.LogInformation(
            "Historian started — {TagCount} tags, {IntervalMs}ms interval, bucket={Bucket}, retention={Days}d",
            _tags.Count, _config.IntervalMs, _config.Bucket, _config.RetentionDays);
        // Fire-and-forget: do the retention check in the background so a slow
        // or unavailable InfluxDB never delays the historian's first write.
        _ = Task.Run(() => EnsureRetentionAsync(_cts.Token));
    }

    /// <summary>
    /// Ensure the bucket's retention rule matches the configured RetentionDays.
    /// Runs in the background at startup. Updates via the InfluxDB v2 buckets API.
    /// Failures are logged but don't stop the historian.
    /// </summary>
    private async Task EnsureRetentionAsync(CancellationToken ct)
    {
        // Negative values are treated like 0: the bucket is neither created nor changed.
        if (_config.RetentionDays <= 0)
        {
            return; // 0 means "keep forever" — nothing to set
        }

        // RetentionDays is widened to long before multiplying, so the product is computed in 64
        // bits; 60 days gives 5,184,000 seconds.
        var wantSeconds = _config.RetentionDays * 86400L;
        var baseUrl = _config.Url.TrimEnd('/');

        try
        {
            // Step 1: find the bucket by name
            var listUrl = $"{baseUrl}/api/v2/buckets?name={Uri.EscapeDataString(_config.Bucket)}&org={Uri.EscapeDataString(_config.Org)}";
            using var listResp = await _httpClient.GetAsync(listUrl, ct);
            if (!listResp.IsSuccessStatusCode)
            {
                _logger.LogWarning("Historian: bucket lookup failed ({Status})", listResp.StatusCode);
                return;
            }

            var listJson = await listResp.Content.ReadAsStringAsync(ct);
            using var listDoc = System.Text.Json.JsonDocument.Parse(listJson);
            var buckets = listDoc.RootElement.TryGetProperty("buckets", out var b) ? b : default;
            // A response without a "buckets" array, or an empty one, is taken to mean the bucket
            // is missing and triggers creation.
            if (buckets.ValueKind != System.Text.Json.JsonValueKind.Array || buckets.GetArrayLength() == 0)
            {
                // Bucket doesn't exist — create it with the configured retention.
                // This happens on a fresh InfluxDB install or after a volume wipe.
                await CreateBucketAsync(baseUrl, wantSeconds, ct);
                return;
            }

            // Only the first match is used; the lookup filters by name and org.
            var bucket = buckets[0];
            var bucketId = bucket.GetProperty("id").GetString()!;

            // Read current retention rules
            long currentSeconds = 0;
            if (bucket.TryGetProperty("retentionRules", out var rules) &&
                rules.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                // If several rules carry everySeconds the last one wins; with none, currentSeconds
                // stays 0 and a PATCH is always sent.
                foreach (var rule in rules.EnumerateArray())
                {
                    if (rule.TryGetProperty("everySeconds", out var v))
                    {
                        currentSeconds = v.GetInt64();
                    }
                }
            }

            // Compared in seconds, so a bucket set elsewhere to a non-whole-day period is always
            // overwritten.
            if (currentSeconds == wantSeconds)
            {
                _logger.LogInformation(
                    "Historian: bucket '{Bucket}' retention already {Days}d",
                    _config.Bucket, _config.RetentionDays);
                return;
            }

            // Step 2: PATCH the bucket with the new retention
            var patchUrl = $"{baseUrl}/api/v2/buckets/{bucketId}";
            var patchBody = new
            {
                retentionRules = new[]
                {
                    new { type = "expire", everySeconds = wantSeconds }
                }
            };

            using var patchContent = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(patchBody),
                System.Text.Encoding.UTF8,
                "application/json");
            using var patchResp = await _httpClient.PatchAsync(patchUrl, patchContent, ct);
            if (patchResp.IsSuccessStatusCode)
            {
                _logger.LogInformation(
                    "Historian: bucket '{Bucket}' retention set to {Days}d (was {Old}s)",
                    _config.Bucket, _config.RetentionDays, currentSeconds);
            }
            else
            {
                var patchText = await patchResp.Content.ReadAsStringAsync(ct);
                _logger.LogWarning(
                    "Historian: retention update failed ({Status}): {Body}",
                    patchResp.StatusCode, patchText);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutdown in progress — ignore; a request timeout is logged below
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Historian: retention setup error: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// Create the bucket with a retention rule. Used when the bucket doesn't exist
    /// (e.g. after a volume wipe or fresh InfluxDB install). Needs the org ID, which
    /// requires a GET /api/v2/orgs?org=NAME lookup.
    /// </summary>
    private async Task CreateBucketAsync(string baseUrl, long retentionSeconds, CancellationToken ct)
    {
        // Step 1: find the org (by name) to get its ID
        var orgUrl = $"{baseUrl}/api/v2/orgs?org={Uri.EscapeDataString(_config.Org)}";
        using var orgResp = await _httpClient.GetAsync(orgUrl, ct);
        if (!orgResp.IsSuccessStatusCode)
        {
            _logger.LogWarning(
                "Historian: org lookup failed ({Status}); bucket '{Bucket}' not created",
                orgResp.StatusCode, _config.Bucket);
            return;
        }

        var orgJson = await orgResp.Content.ReadAsStringAsync(ct);
        using var orgDoc = System.Text.Json.JsonDocument.Parse(orgJson);
        // GetProperty throws if "orgs" is absent; the caller's catch turns that into a logged
        // warning.
        var orgs = orgDoc.RootElement.GetProperty("orgs");
        if (orgs.GetArrayLength() == 0)
        {
            _logger.LogWarning(
                "Historian: org '{Org}' not found; bucket '{Bucket}' not created",
                _config.Org, _config.Bucket);
            return;
        }
        var orgId = orgs[0].GetProperty("id").GetString()!;

        // Step 2: POST the new bucket
        var createBody = new
        {
            orgID = orgId,
            name = _config.Bucket,
            retentionRules = new[] { new { type = "expire", everySeconds = retentionSeconds } }
        };

        using var content = new StringContent(
            System.Text.Json.JsonSerializer.Serialize(createBody),
            Encoding.UTF8,
            "application/json");
        using var resp = await _httpClient.PostAsync($"{baseUrl}/api/v2/buckets", content, ct);
        if (resp.IsSuccessStatusCode)
        {
            _logger.LogInformation(
                "Historian: created bucket '{Bucket}' with {Days}d retention",
                _config.Bucket, _config.RetentionDays);
        }
        else
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            _logger.LogWarning(
                "Historian: bucket create failed ({Status}): {Body}",
                resp.StatusCode, body);
        }
    }

    private async Task RunLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Delay comes before the first write, so the first point lands one IntervalMs
                // after Start.
                await Task.Delay(_config.IntervalMs, ct);
                await WriteAll(ct);
            }
            // Only our own token ends the loop; a request timeout is an OperationCanceledException
            // too, and is logged like any failed write.
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Historian write error: {Error}", ex.Message);
            }
        }
    }

    private async Task WriteAll(CancellationToken ct)
    {
        // With no tags no request is sent, so an empty symbols file causes no traffic to the write
        // endpoint.
        if (_tags.Count == 0) return;

        // Millisecond clock scaled to nanoseconds to match precision=ns in the write URL; every
        // point in one batch shares this timestamp.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1_000_000L; // nanoseconds
        var sb = new StringBuilder();
        foreach (var tag in _tags)
        {
            var val = ReadTagValue(tag);
            if (val is null) continue;
            var escaped = EscapeTagValue(tag.Name);
            // Line protocol: measurement,tag_name=<name> value=<val> <timestamp_ns>\n
            sb.Append("tags,tag_name=");
            sb.Append(escaped);
            sb.Append(" value=");
            // Invariant culture keeps '.' as the decimal separator; a culture using ',' would
            // split the field in line protocol.
            sb.Append(val.Value.ToString(CultureInfo.InvariantCulture));
            sb.Append(' ');
            sb.Append(now);
            sb.Append('\n');
        }

        var writeUrl = $"{_config.Url.TrimEnd('/')}/api/v2/write?org={Uri.EscapeDataString(_config.Org)}&bucket={Uri.EscapeDataString(_config.Bucket)}&precision=ns";
        // TrimEnd drops the final newline, so the body never ends with an empty line.
        using var content = new StringContent(sb.ToString().TrimEnd(), Encoding.UTF8, "text/plain");
        using var response = await _httpClient.PostAsync(writeUrl, content, ct);
        if (!response.IsSuccessStatusCode)
        {
            var text = await response.Content.ReadAsStringAsync(ct);
            _logger.LogWarning(
                "InfluxDB write failed ({StatusCode}): {Body}",
                response.StatusCode, text);
        }
    }

    private double? ReadTagValue(HistorianTag tag)
    {
        try
        {
            // Bit areas are written as 1 or 0 so every point is a double; unknown areas yield 0. A
            // read that throws gives no value, so no made-up zero is stored for the tag.
            return tag.Area switch
            {
                ArenaArea.DI => _arena.ReadDi(tag.Offset) ? 1 : 0,
                ArenaArea.DQ => _arena.ReadDq(tag.Offset) ? 1 : 0,
                ArenaArea.AI => _arena.ReadAi(tag.Offset),
                ArenaArea.AQ => _arena.ReadAq(tag.Offset),
                ArenaArea.MB => _arena.ReadMb(tag.Offset) ? 1 : 0,
                ArenaArea.MW => _arena.ReadMw(tag.Offset),
                ArenaArea.MD => _arena.ReadMd(tag.Offset),
                ArenaArea.MR => _arena.ReadMr(tag.Offset),
                _ => 0
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Escape a tag key for InfluxDB line protocol.
    /// Tag names may contain spaces, ',' and '=' which need backslash escaping.
    /// </summary>
    private static string EscapeTagValue(string value)
    {
        // Escapes only space, comma and equals; the measurement is the fixed literal "tags".
        return value
            .Replace(" ", "\\ ")
            .Replace(",", "\\,")
            .Replace("=", "\\=");
    }

    /// <summary>
    /// Parse symbols.json and extract historian tag definitions.
    /// Each symbol entry has a Name and an Address (e.g. "%MW2").
    /// We parse the address into area + offset for direct arena access.
    /// </summary>
    public static List<HistorianTag> LoadSymbols(string symbolsPath, ILogger logger)
    {
        var tags = new List<HistorianTag>();
        if (!File.Exists(symbolsPath))
        {
            logger.LogWarning("symbols.json not found at {Path} — historian will have no tags", symbolsPath);
            return tags;
        }

        var json = File.ReadAllText(symbolsPath);
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (!root.TryGetProperty("symbols", out var symbols))
        {
            logger.LogWarning("symbols.json has no 'symbols' array");
            return tags;
        }

        foreach (var sym in symbols.EnumerateArray())
        {
            // GetProperty throws when a symbol has no "name", which aborts loading of all symbols.
            var name = sym.GetProperty("name").GetString() ?? "";
            string? address = sym.TryGetProperty("address", out var addrProp) ? addrProp.GetString() : null;
            // Symbols without an address are skipped silently, unlike unparseable ones, which are
            // logged.
            if (string.IsNullOrEmpty(address)) continue;

            var parsed = ParseAddress(address);
            if (parsed == null)
            {
                logger.LogWarning("Historian: skipping symbol '{Name}' — cannot parse address '{Address}'", name, address);
                continue;
            }

            tags.Add(new HistorianTag { Name = name, Area = parsed.Value.Area, Offset = parsed.Value.Offset });
        }

        logger.LogInformation("Historian: loaded {Count} tags from symbols.json", tags.Count);
        return tags;
    }

    /// <summary>
    /// Parse an address string like "%MW2" or "%MX5.3" into arena area + offset.
    /// Returns null if the address format isn't supported.
    /// </summary>
    internal static (ArenaArea Area, int Offset)? ParseAddress(string address)
    {
        if (string.IsNullOrEmpty(address) || address[0] != '%')
            return null;

        // %MRn
        var m = System.Text.RegularExpressions.Regex.Match(address, @"^%MR(\d+)$");
        // int.Parse throws OverflowException for digit runs beyond int range; nothing here catches
        // it, so one such address aborts LoadSymbols.
        if (m.Success) return (ArenaArea.MR, int.Parse(m.Groups[1].Value));

        // %MFn (REAL)
        m = System.Text.RegularExpressions.Regex.Match(address, @"^%MF(\d+)$");
        // %MF is accepted as another spelling of a REAL and shares the MR area, so "%MF4" and
        // "%MR4" read the same value.
        if (m.Success) return (ArenaArea.MR, int.Parse(m.Groups[1].Value));

        // %MDn (DINT)
        m = System.Text.RegularExpressions.Regex.Match(address, @"^%MD(\d+)$");
        if (m.Success) return (ArenaArea.MD, int.Parse(m.Groups[1].Value));

        // %MWn (INT)
        m = System.Text.RegularExpressions.Regex.Match(address, @"^%MW(\d+)$");
        if (m.Success) return (ArenaArea.MW, int.Parse(m.Groups[1].Value));

        // %MXn, %MXn.b, %Mn or %Mn.b
        m = System.Text.RegularExpressions.Regex.Match(address, @"^%MX(\d+)(?:\.(\d+))?$");
        if (m.Success)
        {
            var byteIdx = int.Parse(m.Groups[1].Value);
            // A bare byte address maps to offset byteIdx, but a dotted one maps to byteIdx*8+bit,
            // so "%MX2" gives 2 and "%MX2.0" gives 16; the two forms do not name the same flag.
            return (ArenaArea.MB, m.Groups[2].Success ? byteIdx * 8 + int.Parse(m.Groups[2].Value) : byteIdx);
        }
        // Tried after the %MX pattern, so "%MX3" never reaches it; this form handles only digits
        // straight after %M.
        m = System.Text.RegularExpressions.Regex.Match(address, @"^%M(\d+)(?:\.(\d+))?$");
        if (m.Success)
        {
            var byteIdx = int.Parse(m.Groups[1].Value);
            return (ArenaArea.MB, m.Groups[2].Success ? byteIdx * 8 + int.Parse(m.Groups[2].Value) : byteIdx);
        }

        // %IWn (input word)
        m = System.Text.RegularExpressions.Regex.Match(address, @"^%IW(\d+)$");
        if (m.Success) return (ArenaArea.AI, int.Parse(m.Groups[1].Value));

        // %QWn (output word)
        m = System.Text.RegularExpressions.Regex.Match(address, @"^%QW(\d+)$");
        if (m.Success) return (ArenaArea.AQ, int.Parse(m.Groups[1].Value));

        // %In.b (discrete in bit)
        m = System.Text.RegularExpressions.Regex.Match(address, @"^%I(\d+)\.(\d+)$");
        if (m.Success)
        {
            var byteIdx = int.Parse(m.Groups[1].Value);
            var bitIdx = int.Parse(m.Groups[2].Value);
            return (ArenaArea.DI, byteIdx * 8 + bitIdx);
        }
        // %In (discrete in)
        m = System.Text.RegularExpressions.Regex.Match(address, @"^%I(\d+)$");
        // As with the M area, a bare "%I3" gives offset 3, not 24, so it addresses a different
        // input than "%I3.0".
        if (m.Success) return (ArenaArea.DI, int.Parse(m.Groups[1].Value));

        // %Qn (discrete out)
        m = System.Text.RegularExpressions.Regex.Match(address, @"^%Q(\d+)$");
        if (m.Success) return (ArenaArea.DQ, int.Parse(m.Groups[1].Value));

        return null;
    }

    public void Dispose()
    {
        _cts?.Cancel();
        // Waits at most two seconds; a slower in-flight write is abandoned, and exceptions from
        // the wait are swallowed so disposal continues.
        try { _task?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        // Disposing the client while the retention task is still running makes its pending call
        // fail; that task catches the exception and logs it.
        _httpClient.Dispose();
        _cts?.Dispose();
    }
}
