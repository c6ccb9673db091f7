namespace WhiskerHmiService;

// Maps a generic remote I/O point (e.g. Modbus Discrete Input if Modbus)
// to an ARENA bit (e.g. %I arena 801 #0)
public class TagMapping
{
    /// <summary>
    /// Keys missing from the JSON keep these defaults.
    /// </summary>
    public string Arena { get; set; } = "";          // %I or %Q
    public int RemoteOffset { get; set; }            // Modbus address, etc.
    public string Type { get; set; } = "bit";        // bit or word
    public string Name { get; set; } = "";
    public int LocalOffset { get; set; }             // ARENA index
    public int? RemoteBit { get; set; }              // For specific bit in a word
    public int? LocalBit { get; set; }               // For specific bit in a local word
}

public class RegisterMapping
{
    /// <summary>
    /// Defaults to the di arena with a bit from holding register 0 when keys are omitted.
    /// </summary>
    public string Arena { get; set; } = "di";    // Destination arena: di, dq, ai, aq, mb, mw
    public string Table { get; set; } = "holding"; // Modbus table: holding, input, coil, discrete
    public int Addr { get; set; } = 0;           // Modbus register address
    public string Type { get; set; } = "bit";    // Data type: bit, uint8, uint16, int16, int32
    public int? Bit { get; set; }                // For specific bit extraction
    public int ArenaOffset { get; set; } = 0;    // Byte offset in arena
}

// Allen-Bradley EtherNet/IP tag mapping (ControlLogix/CompactLogix, Micro8xx)
public class EipTagMapping
{
    public string Name { get; set; } = "";                                  // Logical ARENA index name (e.g. D00, D01, D02) or specific address
    public string PlcTag { get; set; } = "";                                // Symbolic Tag name (e.g. MyTag) or CIP segment address
    public string DataType { get; set; } = "DINT";                          // "BOOL", "SINT", "INT", "DINT", "REAL"
    public int LocalOffset { get; set; } = 0;                               // Byte offset in target WhiskerHMI arena
    /// <summary>
    /// Defaults to md when not given.
    /// </summary>
    public string LocalArena { get; set; } = "md";                         // Destination arena: "di", "dq", "ai", "aq", "mb", "mw", "md", "mr"
    /// <summary>
    /// Writeback is on unless the config sets it false.
    /// </summary>
    public bool Writeable { get; set; } = true;                             // Allow writing local WhiskerHMI tag values back to the remote PLC
}

// Named offsets within each ARENA type
public class ArenaOffsetConfig
{
    public int Di { get; set; } = 0;
    public int Dq { get; set; } = 0;
    public int Ai { get; set; } = 0;
    public int Aq { get; set; } = 0;
}
