using System.Text.Json;

namespace WhiskerHmiService;

/// <summary>
/// Per-device health tags: the dedicated %MX bit + %MD words the scanner
/// writes once a second so the HMI light guide can show device
/// state without a socket (seam-guide → Links &amp; Status). Absent from a
/// device → no health tags are written for it.
/// </summary>
public class DeviceHealthConfig
{
    /// <summary>
    /// Each offset is checked against the arena size before writing, so an out-of-range value is
    /// ignored.
    /// </summary>
    public int CommOk { get; set; }    // %MX: 1 = connected and healthy
    public int CommAge { get; set; }   // %MD: seconds since last good poll
    public int ErrorType { get; set; } // %MD: error type reported by the driver, 0 = ok
}

// Matches the UI's io_scanner_config.json structure
public class IoScannerConfig
{
    public string Format { get; set; } = "";
    public ArenaConfig Arena { get; set; } = new();
    public ServerConfig Server { get; set; } = new();
    public List<DeviceConfig> Devices { get; set; } = [];
    public WhiskerHmiService.Historian.HistorianConfig? Historian { get; set; }

    /// <summary>
    /// Names match case-insensitively; a JSON null gives all defaults, while a missing file or
    /// malformed JSON throws.
    /// </summary>
    public static IoScannerConfig Load(string filePath)
    {
        var json = File.ReadAllText(filePath);
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
        return JsonSerializer.Deserialize<IoScannerConfig>(json, options)
               ?? new IoScannerConfig();
    }
}
