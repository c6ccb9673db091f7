/*
 * Arena sizes from config that Worker passes to ArenaManager, with a fixed 2048 between Mw and Mr.
 */
namespace WhiskerHmiService;

public class ArenaConfig
{
    public int Di { get; set; } = 4096;
    public int Dq { get; set; } = 4096;
    public int Ai { get; set; } = 2048;
    public int Aq { get; set; } = 2048;
    public int Mb { get; set; } = 4096;
    public int Mw { get; set; } = 4096;
    public int Mr { get; set; } = 4096;
}
