using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using WhiskerHmiService;

// The stand-ins listen on fixed loopback addresses and ArenaTls.BaseDir, the console and the
// passphrase variable are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WhiskerHmiService.Tests;

static class TestSupport
{
    /// <summary>
    /// The tests block pool threads while they wait (as the drivers do in their sync connects), and
    /// on a two-core machine the pool grows too slowly for a connect to finish inside its timeout.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void GrowThreadPool() => ThreadPool.SetMinThreads(32, 32);

    private static readonly HashSet<int> GivenPorts = [];

    /// <summary>A free loopback port, never one handed out before: the OS may offer a port again
    /// as soon as it is free, and two servers of one test must not share it.</summary>
    public static int FreePort()
    {
        while (true)
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            if (GivenPorts.Add(port)) return port;
        }
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "whisker-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static void WaitUntil(Func<bool> condition, int timeoutMs = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in time");
            Thread.Sleep(50);
        }
    }

    /// <summary>Starts the Worker as Program's host does, on a config dir.</summary>
    public static async Task<(Worker Worker, CancellationTokenSource Stop)> StartWorker(string configDir)
    {
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConfigPath"] = configDir }).Build();
        var worker = new Worker(NullLogger<Worker>.Instance, NullLoggerFactory.Instance, config);
        var stop = new CancellationTokenSource();
        await worker.StartAsync(stop.Token);
        return (worker, stop);
    }

    public static void WriteConfig(string dir, object config) =>
        File.WriteAllText(Path.Combine(dir, "io_scanner_config.json"), JsonSerializer.Serialize(config));

    /// <summary>Runs Program's entry point with the console captured; returns exit code and output.</summary>
    public static (int Code, string Output) RunProgram(string[] args, string? stdin = null)
    {
        var output = new StringWriter();
        var (oldOut, oldIn) = (Console.Out, Console.In);
        Console.SetOut(output);
        Console.SetIn(new StringReader(stdin ?? ""));
        try
        {
            var code = (int)typeof(Worker).Assembly.EntryPoint!.Invoke(null, [args])!;
            return (code, output.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetIn(oldIn);
        }
    }
}

/// <summary>An HMI client of the service's ARENA server.</summary>
sealed class ArenaClient : IDisposable
{
    private TcpClient _tcp = new();
    private readonly NetworkStream _stream;

    public ArenaClient(int port)
    {
        TestSupport.WaitUntil(() =>
        {
            try { _tcp = new TcpClient(); _tcp.Connect(IPAddress.Loopback, port); return true; }
            catch (SocketException) { return false; }
        });
        _stream = _tcp.GetStream();
        _stream.ReadTimeout = 5000;
    }

    public byte[] Request(byte type, ushort area, int offset, int count, byte[]? payload = null)
    {
        var header = new byte[11];
        header[0] = type;
        BitConverter.GetBytes(area).CopyTo(header, 1);
        BitConverter.GetBytes(offset).CopyTo(header, 3);
        BitConverter.GetBytes(count).CopyTo(header, 7);
        _stream.Write([.. header, .. payload ?? []]);
        var answer = new byte[11];
        _stream.ReadExactly(answer);
        int length = type == 0x01 ? count * (area is 0 or 1 or 4 ? 1 : 4)
                   : type == 0x03 ? 0 : BitConverter.ToInt32(answer, 7);
        var data = new byte[length];
        _stream.ReadExactly(data);
        return data;
    }

    public int[] ReadInts(ushort area, int offset, int count)
    {
        var data = Request(0x01, area, offset, count);
        return [.. Enumerable.Range(0, count).Select(i => BitConverter.ToInt32(data, i * 4))];
    }

    public bool[] ReadBools(ushort area, int offset, int count) =>
        [.. Request(0x01, area, offset, count).Select(b => b != 0)];

    public JsonElement Status() => JsonDocument.Parse(Request(0x10, 0, 0, 0)).RootElement;

    public void Dispose() => _tcp.Dispose();
}
