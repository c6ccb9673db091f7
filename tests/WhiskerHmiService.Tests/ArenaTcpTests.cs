using Microsoft.Extensions.Logging.Abstractions;
using StandIns;
using WhiskerHmiService.Arena;
using WhiskerHmiService.Drivers;
using WhiskerHmiService.Security;
using static WhiskerHmiService.Tests.TestSupport;

namespace WhiskerHmiService.Tests;

/// <summary>ArenaTcpDriver as the Worker drives it, and Program's --tls-probe, against the panel stand-in.</summary>
public class ArenaTcpTests
{
    private const string Passphrase = "factory-secret";

    /// <summary>A config dir with an identity installed by the importer; returns it and the factory dir.</summary>
    private static (string Config, string Factory) WithIdentity()
    {
        string config = TempDir(), factory = TempDir();
        // Factory.Make's return value, which Program prints for the factory command, goes to the
        // importer with the same passphrase. The importer installs the identity under config.
        PanelIdentityImporter.Import(Factory.Make(factory, "PANEL-1", Passphrase, false), config, Passphrase);
        return (config, factory);
    }

    /// <summary>
    /// Panel image points are written as area:index=value, and each mapping below picks one of them
    /// out.
    /// </summary>
    private static readonly string[] Image = ["di:10=1", "di:4=1", "dq:3=1", "ai:5=-1234", "aq:6=77"];

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Poll_MapsRemotePointsIntoTheLocalArena(bool tls)
    {
        var (config, factory) = WithIdentity();
        // BaseDir is static, so each test points it at its own config dir before making a driver
        // that may open TLS.
        ArenaTls.BaseDir = config;
        int port = FreePort();
        using var panel = new Panel("127.0.0.1", port, Image, tls ? factory : null);
        var arena = new ArenaManager();
        using var driver = new ArenaTcpDriver(arena, new DeviceConfig
        {
            Name = "panel", Ip = "127.0.0.1", Port = port, Tls = tls, TimeoutMs = 2000,
            ArenaOffsets = new() { Di = 100, Dq = 200, Ai = 30, Aq = 40 },
            Mappings =
            [
                new() { Arena = "%I", Type = "bit", RemoteOffset = 1, RemoteBit = 2, LocalOffset = 2, LocalBit = 1 },
                new() { Arena = "%I", Type = "bit", RemoteOffset = 4, LocalOffset = 5 },
                new() { Arena = "%Q", Type = "bit", RemoteOffset = 3, LocalOffset = 6 },
                new() { Arena = "%I", Type = "word", RemoteOffset = 5, LocalOffset = 7 },
                new() { Arena = "%Q", Type = "word", RemoteOffset = 6, LocalOffset = 8 },
            ],
        }, NullLogger.Instance);

        driver.Connect();
        driver.Poll();

        Assert.True(driver.IsConnected, driver.LastError);
        Assert.Equal(HealthError.None, driver.ErrorType);
        // Remote byte 1, bit 2 is point 10 of the image, and local byte 2, bit 1 is bit 17; adding
        // the Di offset of 100 gives 117. The mapping without bits keeps its offsets as they are,
        // so local 5 plus 100 gives 105.
        Assert.True(arena.ReadDi(100 + 17));
        Assert.True(arena.ReadDi(105));
        Assert.True(arena.ReadDq(206));
        // Word mappings add the area offsets too: 30 + 7 = 37 for %I, and 40 + 8 = 48 for %Q.
        Assert.Equal(-1234, arena.ReadAi(37));
        Assert.Equal(77, arena.ReadAq(48));
        Assert.NotNull(driver.LastSuccessUtc);
    }

    [Theory]
    [InlineData(false)]     // a pin that does not match
    [InlineData(true)]      // no pin, and the panel's certificate is the same CA's for another host
    public void ServerThatIsNotThisDevice_RefusesTheLink(bool certForAnotherHost)
    {
        var (config, factory) = WithIdentity();
        ArenaTls.BaseDir = config;
        if (certForAnotherHost) Factory.Make(factory, "PANEL-1", Passphrase, false, panelIp: "127.0.0.9");
        int port = FreePort();
        using var panel = new Panel("127.0.0.1", port, [], factory);
        using var driver = new ArenaTcpDriver(new ArenaManager(), new DeviceConfig
        {
            Name = "panel", Ip = "127.0.0.1", Port = port, Tls = true, TimeoutMs = 2000,
            ServerFingerprint = certForAnotherHost ? null : "SHA256:" + new string('0', 64),
        }, NullLogger.Instance);

        // Connect does not throw here; the refusal shows only in IsConnected and ErrorType.
        driver.Connect();

        Assert.False(driver.IsConnected);
        Assert.Equal(HealthError.ConnLost, driver.ErrorType);
    }

    [Fact]
    public void PanelDown_ConnLostAndWaitsForTheBackoff()
    {
        int port = FreePort();
        using var driver = new ArenaTcpDriver(new ArenaManager(),
            new DeviceConfig { Name = "panel", Ip = "127.0.0.1", Port = port }, NullLogger.Instance);

        driver.Connect();
        Assert.False(driver.IsConnected);
        Assert.Equal(HealthError.ConnLost, driver.ErrorType);

        // The panel comes up only after the failed connect. The very next Poll still does not
        // link, because the driver waits out its backoff first.
        using var panel = new Panel("127.0.0.1", port, []);
        driver.Poll();
        Assert.False(driver.IsConnected);
    }

    [Fact]
    public async Task AlertHistory_ThroughTheServiceArenaServer_IsTheRemotePanels()
    {
        var dir = TempDir();
        var alerts = Path.Combine(dir, "alerts.bin");
        // Arbitrary bytes, including 250 and 0, so the reply below must match the file byte for
        // byte.
        File.WriteAllBytes(alerts, [1, 2, 3, 250, 0, 9]);
        int port = FreePort(), panelPort = FreePort();
        using var panel = new Panel("127.0.0.1", panelPort, [], alertFile: alerts);
        WriteConfig(dir, new
        {
            server = new { host = "127.0.0.1", port },
            devices = new object[] { new { name = "panel", protocol = "arena_tcp", ip = "127.0.0.1", port = panelPort } },
        });
        var (worker, stop) = await StartWorker(dir);
        using var client = new ArenaClient(port);

        // Status lists the devices as JSON. Waiting until one reports connected ensures the
        // request below goes over a live link to the panel.
        WaitUntil(() => client.Status().EnumerateArray().Any(d => d.GetProperty("connected").GetBoolean()));
        // Request 0x20 with zero arguments is answered with the remote panel's alert history, here
        // the file's six bytes.
        Assert.Equal([1, 2, 3, 250, 0, 9], client.Request(0x20, 0, 0, 0));

        stop.Cancel();
        await worker.StopAsync(default);
    }

    [Fact]
    public void TlsProbe_OkAgainstThePanelWithTheInstalledIdentity()
    {
        var (config, factory) = WithIdentity();
        int port = FreePort();
        using var panel = new Panel("127.0.0.1", port, [], factory);

        // RunProgram runs Program with these arguments and returns its exit code and output. The
        // probe reads the identity from the security folder that the importer filled.
        var (code, output) = RunProgram(["--tls-probe", "127.0.0.1", port.ToString(), Path.Combine(config, "security")]);

        Assert.Equal(0, code);
        Assert.Contains("PROBE OK", output);
    }

    [Fact]
    public void TlsProbe_FailsWhenPanelDown_NoIdentity_OrPanelNotUnderTheCa()
    {
        var (config, _) = WithIdentity();
        var security = Path.Combine(config, "security");
        int port = FreePort();

        // Nothing listens on the free port yet, so this first case is the panel being down. The
        // panel is started only for the last case.
        var (code, output) = RunProgram(["--tls-probe", "127.0.0.1", port.ToString(), security]);
        Assert.Equal(1, code);
        Assert.Contains("PROBE FAILED", output);

        (code, output) = RunProgram(["--tls-probe", "127.0.0.1", port.ToString(), TempDir()]);
        // An empty dir holds no identity, and the probe prints NoIdentityText after its failure
        // prefix.
        Assert.Equal(1, code);
        Assert.Contains("PROBE FAILED: " + ArenaTls.NoIdentityText, output);

        var otherAuthority = TempDir();
        // A separate factory run in a new dir makes a panel whose certificate is not under the
        // installed identity's authority.
        Factory.Make(otherAuthority, "PANEL-1", Passphrase, false);
        using var panel = new Panel("127.0.0.1", port, [], otherAuthority);
        (code, output) = RunProgram(["--tls-probe", "127.0.0.1", port.ToString(), security]);
        Assert.Equal(1, code);
        Assert.Contains("PROBE FAILED", output);
    }
}
