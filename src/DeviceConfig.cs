namespace WhiskerHmiService;

/// <summary>
/// Keys absent from the JSON keep the defaults shown here.
/// </summary>
public class DeviceConfig
{
    public string Name { get; set; } = "";
    public string Iodf { get; set; } = "";
    /// <summary>
    /// The Worker compares these names exactly, so any other spelling leaves the device unpolled.
    /// </summary>
    public string Protocol { get; set; } = "tcp"; // "tcp", "arena_tcp" or "ethernet_ip"
    public int SlaveId { get; set; } = 1; // kept for Modbus compatibility
    public string Ip { get; set; } = "127.0.0.1";  // Device IP address (internal HMI→PLC link)
    public int Port { get; set; } = 502;            // Device port
    /// <summary>
    /// The Worker uses the smallest value across all devices as one shared loop delay, floored at
    /// 100 ms.
    /// </summary>
    public int PollIntervalMs { get; set; } = 500;  // Poll interval
    public int TimeoutMs { get; set; } = 500;       // Connection timeout

    // TLS link (arena_tcp only): wrap the data link in NexusSec TLS
    // presenting our leaf cert. Leaf/key/chain PEMs resolve against the config dir.
    public bool Tls { get; set; }
    public string? ClientCertPem { get; set; }
    public string? ClientKeyPem { get; set; }
    public string? CaChainPem { get; set; }
    // NexusSec [identity] server_fingerprint (sha256:AABB...).
    public string? ServerFingerprint { get; set; }

    // Direct addressing: Arena section + offset for the 4 I/O ARENAs.
    public ArenaOffsetConfig ArenaOffsets { get; set; } = new();

    // Register map for input scanning (Modbus)
    public List<RegisterMapping> Registers { get; set; } = [];

    // Linked %I/%Q tag mappings (Modbus & ARENA_TCP)
    public List<TagMapping> Mappings { get; set; } = [];

    // EtherNet/IP (Allen-Bradley) PLC tag mappings
    public List<EipTagMapping> Tags { get; set; } = [];
    /// <summary>
    /// A null value is logged as ControlLogix at startup.
    /// </summary>
    public string? PlcType { get; set; } // "ControlLogix" (default) or "Micro8xx"
    public string? CipPath { get; set; } // route for optional CompactLogix switch bridges

    // Device health → %MX/%MD (light-guide contract)
    public DeviceHealthConfig? Health { get; set; }
}
