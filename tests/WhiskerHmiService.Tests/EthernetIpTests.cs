using Microsoft.Extensions.Logging.Abstractions;
using StandIns;
using WhiskerHmiService.Arena;
using WhiskerHmiService.Drivers;

namespace WhiskerHmiService.Tests;

/// <summary>EthernetIpDriver as the Worker drives it, against the PLC stand-in.</summary>
public class EthernetIpTests
{
    private static EthernetIpDriver Driver(ArenaManager arena, string ip, string plcType, params EipTagMapping[] tags) =>
        new(arena, new DeviceConfig { Name = "plc", Ip = ip, Port = 44818, PlcType = plcType, TimeoutMs = 500, Tags = [.. tags] },
            NullLogger.Instance);

    [Theory]
    [InlineData("ControlLogix", "127.0.0.21")]   // through Unconnected Send on path 1,0
    [InlineData("Micro800", "127.0.0.22")]       // straight to the PLC
    public void Poll_MapsEachTypeIntoItsArea(string plcType, string ip)
    {
        // Line.Step contains a dot, so its requests carry two symbolic segments, Line and Step.
        using var plc = new Plc(ip, ["Run:BOOL=1", "Line.Step:SINT=-5", "Speed:INT=-300", "Count:DINT=70000", "Rate:REAL=12.5"]);
        var arena = new ArenaManager();
        using var driver = Driver(arena, ip, plcType,
            new() { PlcTag = "Run", DataType = "BOOL", LocalArena = "mb", LocalOffset = 3 },
            new() { PlcTag = "Line.Step", DataType = "SINT", LocalArena = "mw", LocalOffset = 4 },
            new() { PlcTag = "Speed", DataType = "INT", LocalArena = "mw", LocalOffset = 5 },
            new() { PlcTag = "Count", DataType = "DINT", LocalArena = "md", LocalOffset = 6 },
            new() { PlcTag = "Rate", DataType = "REAL", LocalArena = "mr", LocalOffset = 7 });

        driver.Connect();
        driver.Poll();

        Assert.True(driver.IsConnected);
        Assert.Equal(HealthError.None, driver.ErrorType);
        // Each type lands in the area its mapping names: BOOL in mb, SINT and INT in mw, DINT in
        // md and REAL in mr.
        Assert.True(arena.ReadMb(3));
        Assert.Equal(-5, arena.ReadMw(4));
        Assert.Equal(-300, arena.ReadMw(5));
        Assert.Equal(70000, arena.ReadMd(6));
        Assert.Equal(12.5f, arena.ReadMr(7));
    }

    [Fact]
    public void LocalWrite_ReachesThePlc_AndStays_ButNotToReadOnlyTags()
    {
        using var plc = new Plc("127.0.0.23", ["Count:DINT=1", "Lock:BOOL=0", "Run:BOOL=1"]);
        var arena = new ArenaManager();
        using var driver = Driver(arena, "127.0.0.23", "ControlLogix",
            new() { PlcTag = "Count", DataType = "DINT", LocalArena = "md", LocalOffset = 2 },
            new() { PlcTag = "Lock", DataType = "BOOL", LocalArena = "mb", LocalOffset = 4, Writeable = false },
            new() { PlcTag = "Run", DataType = "BOOL", LocalArena = "mb", LocalOffset = 5 });
        driver.Connect();
        driver.Poll();

        // As ArenaServer takes a panel's write: the area, then the queue.
        arena.WriteMd(2, 555);
        arena.EnqueueWrite(ArenaManager.LocalAreaIds.MD, 2, 555);
        arena.WriteMb(4, true);
        arena.EnqueueWrite(ArenaManager.LocalAreaIds.MB, 4, true);
        arena.WriteMb(5, false);
        arena.EnqueueWrite(ArenaManager.LocalAreaIds.MB, 5, false);
        // Two polls give the queued writes time to reach the PLC and a read to come back, so the
        // asserts see the state after a round trip.
        driver.Poll();
        driver.Poll();

        Assert.Equal(555, plc.Get("Count"));
        Assert.Equal(555, arena.ReadMd(2));
        // Lock is not writeable, so its queued true never reaches the PLC. A poll's read then puts
        // the PLC's 0 back over the local true.
        Assert.Equal(0, plc.Get("Lock"));
        Assert.False(arena.ReadMb(4));
        // Run goes from 1 to 0, showing that a write of false is carried as well as a write of
        // true.
        Assert.Equal(0, plc.Get("Run"));
        Assert.False(arena.ReadMb(5));
    }

    [Fact]
    public void WriteableRealInAnIntegerArea_KeepsItsFraction_AndTakesALocalWrite()
    {
        using var plc = new Plc("127.0.0.27", ["Rate:REAL=2.5"]);
        var arena = new ArenaManager();
        using var driver = Driver(arena, "127.0.0.27", "ControlLogix",
            new EipTagMapping { PlcTag = "Rate", DataType = "REAL", LocalArena = "mw", LocalOffset = 1 });
        driver.Connect();
        driver.Poll();
        driver.Poll();
        // Two polls with no local write leave the PLC's 2.5 untouched. The word area holds only 2,
        // and that integer is not written back.
        Assert.Equal(2.5, plc.Get("Rate"));
        Assert.Equal(2, arena.ReadMw(1));

        arena.WriteMw(1, 7);
        arena.EnqueueWrite(ArenaManager.LocalAreaIds.MW, 1, 7);
        driver.Poll();
        driver.Poll();

        // A queued local 7 reaches the REAL tag as 7.0.
        Assert.Equal(7.0, plc.Get("Rate"));
        Assert.Equal(7, arena.ReadMw(1));
    }

    [Fact]
    public void TagThatFailsARead_IsReadAgainOnceThePlcAnswers()
    {
        using var plc = new Plc("127.0.0.28", ["Count:DINT=9", "Other:DINT=3"]);
        var arena = new ArenaManager();
        using var driver = Driver(arena, "127.0.0.28", "ControlLogix",
            new() { PlcTag = "Count", DataType = "DINT", LocalArena = "md", LocalOffset = 1 },
            new() { PlcTag = "Other", DataType = "DINT", LocalArena = "md", LocalOffset = 2 });
        driver.Connect();
        plc.Unavailable.Add("Other");
        driver.Poll();
        Assert.Equal(HealthError.Device, driver.ErrorType);

        plc.Unavailable.Clear();
        // The next poll reads Other again and clears the error.
        driver.Poll();

        Assert.Equal(HealthError.None, driver.ErrorType);
        Assert.Equal(3, arena.ReadMd(2));
    }

    [Fact]
    public void UnknownTag_LeavesDriverConnectedWithDeviceError()
    {
        using var plc = new Plc("127.0.0.24", ["Count:DINT=9"]);
        var arena = new ArenaManager();
        using var driver = Driver(arena, "127.0.0.24", "ControlLogix",
            new() { PlcTag = "Count", DataType = "DINT", LocalArena = "md", LocalOffset = 1 },
            new() { PlcTag = "Missing", DataType = "DINT", LocalArena = "md", LocalOffset = 2 });

        driver.Connect();
        driver.Poll();

        Assert.True(driver.IsConnected);
        Assert.Equal(HealthError.Device, driver.ErrorType);
        // The tag that exists is still mapped even though its neighbour fails, and LastError names
        // the failing tag.
        Assert.Equal(9, arena.ReadMd(1));
        Assert.Contains("Missing", driver.LastError);
    }

    [Fact]
    public void PlcDown_DisconnectedWithConnLost()
    {
        using var driver = Driver(new ArenaManager(), "127.0.0.25", "ControlLogix",
            new EipTagMapping { PlcTag = "Count", DataType = "DINT" });

        driver.Connect();

        Assert.False(driver.IsConnected);
        Assert.Equal(HealthError.ConnLost, driver.ErrorType);
    }

    [Fact]
    public void PlcStopsAnswering_LostAfterThreeAllFailedPolls()
    {
        var plc = new Plc("127.0.0.26", ["Count:DINT=9"]);
        using var driver = Driver(new ArenaManager(), "127.0.0.26", "ControlLogix",
            new EipTagMapping { PlcTag = "Count", DataType = "DINT" });
        driver.Connect();
        driver.Poll();

        plc.Dispose();
        driver.Poll();
        driver.Poll();
        // After two polls in which every tag failed, the driver still counts as connected; the
        // third such poll drops it.
        Assert.True(driver.IsConnected);
        driver.Poll();

        Assert.False(driver.IsConnected);
        Assert.Equal(HealthError.ConnLost, driver.ErrorType);
    }
}
