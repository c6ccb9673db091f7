using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using StandIns;
using WhiskerHmiService.Arena;
using WhiskerHmiService.Historian;
using static WhiskerHmiService.Tests.TestSupport;

namespace WhiskerHmiService.Tests;

/// <summary>HistorianWriter as the Worker makes it, against the InfluxDB 2 stand-in.</summary>
public class HistorianTests
{
    /// <summary>
    /// Keeps each formatted message so a test can count those containing a text. The lock is needed
    /// because the writer logs while the test thread counts.
    /// </summary>
    private sealed class ListLogger : ILogger<HistorianWriter>
    {
        public readonly List<string> Lines = [];
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> format)
        {
            lock (Lines) Lines.Add(format(state, ex));
        }
        public int Count(string text) { lock (Lines) return Lines.Count(l => l.Contains(text)); }
    }

    /// <summary>
    /// Writes {"symbols":[{"name":…,"address":…}]} to a fresh temp file and returns its path.
    /// </summary>
    private static string Symbols(params (string Name, string Address)[] symbols)
    {
        var path = Path.Combine(TempDir(), "symbols.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new { symbols = symbols.Select(s => new { name = s.Name, address = s.Address }) }));
        return path;
    }

    private static HistorianWriter Start(ArenaManager arena, int port, string token, string symbolsPath, ILogger<HistorianWriter> logger, int retentionDays = 0)
    {
        var tags = HistorianWriter.LoadSymbols(symbolsPath, logger);
        var writer = new HistorianWriter(arena, new HistorianConfig
        {
            Url = $"http://127.0.0.1:{port}/", Token = token, Org = "plant", Bucket = "tags", IntervalMs = 100, RetentionDays = retentionDays,
        }, tags, logger);
        writer.Start(CancellationToken.None);
        return writer;
    }

    [Fact]
    public void ArenaValues_ArriveAsPointsUnderTheirSymbolNames()
    {
        int port = FreePort();
        using var influx = new InfluxDb("127.0.0.1", port, "tok", "plant", ["tags"]);
        var arena = new ArenaManager();
        arena.WriteMw(2, 1500);
        arena.WriteMd(3, -70000);
        arena.WriteMr(4, 2.5f);
        arena.WriteMb(10, true);
        arena.WriteDi(17, true);
        arena.WriteDq(5, true);
        arena.WriteAi(6, 42);
        // Names containing a space, a comma and an equals sign check the line-protocol escapes
        // asserted below.
        var symbols = Symbols(("Line speed", "%MW2"), ("count,total", "%MD3"), ("rate=x", "%MR4"), ("Flag", "%MX1.2"),
            ("In", "%I2.1"), ("Out", "%Q5"), ("Analog", "%IW6"));

        using var writer = Start(arena, port, "tok", symbols, NullLogger<HistorianWriter>.Instance);
        // Only the first seven points, one per symbol, are used; later cycles keep adding more.
        WaitUntil(() => influx.Points.Count >= 7);

        // A point splits at spaces into parts. The key joins back everything between the first
        // part and the last two, which restores an escaped space such as in Line\ speed. p[^2] is
        // the field.
        var values = influx.Points.Take(7).Select(p => p.Split(' ')).ToDictionary(
            p => string.Join(' ', p[1..^2]), p => p[^2]);
        Assert.Equal("value=1500", values[@"tags,tag_name=Line\ speed"]);
        Assert.Equal("value=-70000", values[@"tags,tag_name=count\,total"]);
        Assert.Equal("value=2.5", values[@"tags,tag_name=rate\=x"]);
        // Bits are written as 1. %MX1.2 reads bit 1*8+2 = 10 of MB, which was set above, and %I2.1
        // reads DI 17.
        Assert.Equal("value=1", values["tags,tag_name=Flag"]);
        Assert.Equal("value=1", values["tags,tag_name=In"]);
        Assert.Equal("value=1", values["tags,tag_name=Out"]);
        Assert.Equal("value=42", values["tags,tag_name=Analog"]);
    }

    [Theory]
    [InlineData(null)]          // missing: created
    [InlineData("tags:3600")]   // another retention: patched
    public void BucketRetention_IsSetToRetentionDaysAtStart(string? bucket)
    {
        int port = FreePort();
        // null starts with no bucket, so the writer must create tags. tags:3600 starts with one
        // hour of retention, so the writer must change it.
        using var influx = new InfluxDb("127.0.0.1", port, "tok", "plant", bucket is null ? [] : [bucket]);

        using var writer = Start(new ArenaManager(), port, "tok", Symbols(("a", "%MW0")), NullLogger<HistorianWriter>.Instance, 60);

        // 60 days is 60 * 86400 = 5,184,000 seconds. Points are awaited too, to show that setting
        // retention does not stop writes.
        WaitUntil(() => influx.Retention("tags") == 60 * 86400L);
        WaitUntil(() => influx.Points.Count > 0);
    }

    [Fact]
    public void LoadSymbols_ParsesEveryAddressForm_AndSkipsWhatItCannot()
    {
        var path = Symbols(("r", "%MR1"), ("f", "%MF2"), ("d", "%MD3"), ("w", "%MW4"), ("x", "%MX5"), ("xb", "%MX2.3"),
            ("m", "%M6"), ("mb", "%M1.1"), ("iw", "%IW7"), ("qw", "%QW8"), ("ib", "%I3.2"), ("i", "%I9"), ("q", "%Q10"),
            ("bad", "%ZZ1"), ("nobit", "%Q1.1"));

        var tags = HistorianWriter.LoadSymbols(path, NullLogger.Instance);

        // %MF maps to MR, as %MR does. A dotted form gives byte * 8 + bit, so %MX2.3 is 19, %M1.1
        // is 9 and %I3.2 is 26. %ZZ1 and %Q1.1 are left out, and the rest keep their order.
        Assert.Equal(
        [
            "r MR 1", "f MR 2", "d MD 3", "w MW 4", "x MB 5", "xb MB 19", "m MB 6", "mb MB 9",
            "iw AI 7", "qw AQ 8", "ib DI 26", "i DI 9", "q DQ 10",
        ], tags.Select(t => $"{t.Name} {t.Area} {t.Offset}"));
    }

    [Fact]
    public void WrongToken_WritesAreRefused_LoggedAndTheWriterGoesOn()
    {
        int port = FreePort();
        using var influx = new InfluxDb("127.0.0.1", port, "tok", "plant", ["tags"]);
        var logger = new ListLogger();

        using var writer = Start(new ArenaManager(), port, "wrong", Symbols(("a", "%MW0")), logger);

        WaitUntil(() => logger.Count("InfluxDB write failed (Unauthorized)") >= 3);
        // A refused write stores no point.
        Assert.Empty(influx.Points);
    }

    [Fact]
    public void WriteThatTimesOut_IsLoggedAndTheWriterGoesOn()
    {
        // A server that takes the connection and never answers. The client's timeout is HttpClient's
        // 100 s default, which nothing configures; it is cut to 300 ms so that a test can wait for it.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var logger = new ListLogger();
        using var writer = new HistorianWriter(new ArenaManager(), new HistorianConfig
        {
            Url = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/", IntervalMs = 100, RetentionDays = 0,
        }, HistorianWriter.LoadSymbols(Symbols(("a", "%MW0")), logger), logger);
        // Reads the private _httpClient field by reflection, so renaming that field makes this
        // line throw. The timeout is set before Start because HttpClient rejects a Timeout change
        // once it has sent a request.
        var client = (HttpClient)typeof(HistorianWriter).GetField("_httpClient", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(writer)!;
        client.Timeout = TimeSpan.FromMilliseconds(300);

        writer.Start(CancellationToken.None);

        // Two logged errors show that the writer tries again after a timed-out write.
        WaitUntil(() => logger.Count("Historian write error") >= 2);
        silent.Stop();
    }
}
