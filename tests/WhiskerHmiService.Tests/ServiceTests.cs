using StandIns;
using static WhiskerHmiService.Tests.TestSupport;

namespace WhiskerHmiService.Tests;

/// <summary>The service as Program and Worker join it: the ARENA server, STATUS, alert history,
/// health tags and the wait for a missing config.</summary>
public class ServiceTests
{
    private const ushort DI = 0, AI = 2, AQ = 3, MB = 4, MW = 5, MR = 6, MD = 7;

    [Fact]
    public async Task ArenaServer_WriteThenRead_GivesBackEachArea_AndMwWriteReachesTheField_ButNotACountPastTheArea()
    {
        var dir = TempDir();
        int port = FreePort();
        // A writeable INT tag in MW: a panel's MW write reaches the PLC through the write queue.
        using var plc = new Plc("127.0.0.20", ["Speed:INT=5"]);
        WriteConfig(dir, new
        {
            server = new { host = "127.0.0.1", port },
            devices = new object[] { new { name = "plc", protocol = "ethernet_ip", ip = "127.0.0.20", port = 44818,
                plcType = "Micro800", tags = new[] { new { plcTag = "Speed", dataType = "INT", localArena = "mw", localOffset = 3 } } } },
        });
        var (worker, stop) = await StartWorker(dir);
        using var client = new ArenaClient(port);

        client.Request(0x03, DI, 7, 2, [1, 0]);
        client.Request(0x03, AQ, 4, 1, BitConverter.GetBytes(-12));
        client.Request(0x03, MB, 9, 1, [1]);
        client.Request(0x03, MD, 1, 2, [.. BitConverter.GetBytes(70000), .. BitConverter.GetBytes(-3)]);
        client.Request(0x03, MR, 2, 1, BitConverter.GetBytes(21.5f));
        client.Request(0x03, MW, 3, 1, BitConverter.GetBytes(1234));

        Assert.Equal([true, false], client.ReadBools(DI, 7, 2));
        Assert.Equal([-12], client.ReadInts(AQ, 4, 1));
        Assert.Equal([true], client.ReadBools(MB, 9, 1));
        Assert.Equal([70000, -3], client.ReadInts(MD, 1, 2));
        Assert.Equal(21.5f, BitConverter.ToSingle(client.Request(0x01, MR, 2, 1)));
        WaitUntil(() => plc.Get("Speed") == 1234);
        Thread.Sleep(600);      // a later poll keeps the written value on both sides
        Assert.Equal(1234, plc.Get("Speed"));
        Assert.Equal([1234], client.ReadInts(MW, 3, 1));

        // A WRITE whose count is past MW's 4096 is refused at its header: the client is dropped
        // instead of the server waiting for a payload of that size.
        Assert.Throws<EndOfStreamException>(() => client.Request(0x03, MW, 0, 4097));

        stop.Cancel();
        await worker.StopAsync(default);
    }

    [Fact]
    public async Task Status_ListsDevices_AndAlertHistoryIsEmptyWithoutArenaDevice()
    {
        var dir = TempDir();
        int port = FreePort(), modbusPort = FreePort();
        using var device = new ModbusDevice("127.0.0.1", modbusPort, new() { [0] = 1 });
        WriteConfig(dir, new
        {
            server = new { host = "127.0.0.1", port },
            devices = new object[]
            {
                new { name = "skid", protocol = "tcp", ip = "127.0.0.1", port = modbusPort,
                      registers = new[] { new { arena = "di", addr = 0 } } },
                new { name = "panel", protocol = "arena_tcp", ip = "127.0.0.1", port = FreePort() },
            },
        });
        var (worker, stop) = await StartWorker(dir);
        using var client = new ArenaClient(port);

        // A request that comes before every driver is added sees a partial list.
        WaitUntil(() => client.Status().GetArrayLength() == 2);
        var status = client.Status().EnumerateArray().ToDictionary(d => d.GetProperty("name").GetString()!);
        Assert.Equal("tcp", status["skid"].GetProperty("protocol").GetString());
        Assert.Equal("127.0.0.1", status["skid"].GetProperty("ip").GetString());
        Assert.Equal(modbusPort, status["skid"].GetProperty("port").GetInt32());
        Assert.True(status["skid"].GetProperty("connected").GetBoolean());
        Assert.Equal("arena_tcp", status["panel"].GetProperty("protocol").GetString());
        Assert.False(status["panel"].GetProperty("connected").GetBoolean());
        Assert.Empty(client.Request(0x20, 0, 0, 0));

        stop.Cancel();
        await worker.StopAsync(default);
    }

    [Fact]
    public async Task HealthTags_ShowPeerDownAndPeerUp()
    {
        var dir = TempDir();
        int port = FreePort(), upPort = FreePort();
        using var device = new ModbusDevice("127.0.0.1", upPort, new() { [0] = 1 });
        WriteConfig(dir, new
        {
            server = new { host = "127.0.0.1", port },
            devices = new object[]
            {
                new { name = "down", protocol = "tcp", ip = "127.0.0.1", port = FreePort(),
                      health = new { commOk = 10, commAge = 20, errorType = 21 } },
                new { name = "up", protocol = "tcp", ip = "127.0.0.1", port = upPort,
                      registers = new[] { new { arena = "di", addr = 0 } },
                      health = new { commOk = 11, commAge = 22, errorType = 23 } },
            },
        });
        var (worker, stop) = await StartWorker(dir);
        using var client = new ArenaClient(port);

        WaitUntil(() => client.ReadBools(MB, 11, 1)[0]);
        Assert.False(client.ReadBools(MB, 10, 1)[0]);
        var md = client.ReadInts(MD, 20, 4);
        Assert.Equal(int.MaxValue, md[0]);
        Assert.Equal(2, md[1]);         // ConnLost
        Assert.InRange(md[2], 0, 1);
        Assert.Equal(0, md[3]);

        stop.Cancel();
        await worker.StopAsync(default);
    }

    [Fact]
    public async Task MissingConfig_ServiceWaitsThenStartsWhenTheFileAppears()
    {
        var dir = TempDir();
        int port = FreePort();
        var (worker, stop) = await StartWorker(dir);
        Thread.Sleep(500);
        Assert.False(worker.ExecuteTask!.IsCompleted);

        WriteConfig(dir, new { server = new { host = "127.0.0.1", port } });
        using var client = new ArenaClient(port);
        Assert.Equal(0, client.Status().GetArrayLength());

        stop.Cancel();
        await worker.StopAsync(default);
    }
}
