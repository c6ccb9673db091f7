using WhiskerHmiService;
using WhiskerHmiService.Security;
using Microsoft.Extensions.Hosting.WindowsServices;

// --import-identity <package.whisker-panel> [--config <service-dir>]
if (args.Length >= 2 && args[0] == "--import-identity")
{
    var cfg = ".";
    // Scanning starts at index 2 because 0 and 1 are the mode and package, and the i + 1 bound
    // keeps a trailing --config with no value from reading past the end.
    for (int i = 2; i + 1 < args.Length; i++)
        if (args[i] == "--config") cfg = args[i + 1];
    return PanelIdentityImporter.Run(args[1], cfg);
}

// --tls-probe <ip> <port> <nexussec-dir>  (run, print, exit — no service loop)
if (args.Length >= 4 && args[0] == "--tls-probe")
{
    using var lf = LoggerFactory.Create(b => b.AddSimpleConsole(o => o.SingleLine = true));
    var log = lf.CreateLogger("tls-probe");
    // BaseDir is static and has to be set before the driver connects, so the relative PEM names
    // below resolve against the given directory.
    WhiskerHmiService.Drivers.ArenaTls.BaseDir = Path.GetFullPath(args[3]);
    var dev = new DeviceConfig
    {
        Name = "tls-probe", Ip = args[1], Port = int.Parse(args[2]), Tls = true,
        ClientCertPem = "hmi.cert.pem", ClientKeyPem = "hmi.key.pem", CaChainPem = "ca_chain.pem"
    };
    // These sizes match the ArenaConfig defaults, with the fixed 2048 in the seventh slot as the
    // service uses.
    var drv = new WhiskerHmiService.Drivers.ArenaTcpDriver(
        new WhiskerHmiService.Arena.ArenaManager(4096, 4096, 2048, 2048, 4096, 4096, 2048, 4096), dev, log);
    drv.Connect();
    Console.WriteLine(drv.IsConnected
        ? "PROBE OK: NexusSec handshake + REGISTER as REMOTE_HMI succeeded"
        : "PROBE FAILED: " + drv.LastError);
    // Exit code 0 only when the handshake connected, 1 otherwise, so scripts can test the result.
    return drv.IsConnected ? 0 : 1;
}

var builder = Host.CreateApplicationBuilder(args);

// Enable running as a Windows Service.
builder.Services.AddWindowsService(options =>
{
    options.ServiceName = "WhiskerHMI IO Scanner";
});

// Resolve config path: CLI --config <dir>, otherwise the current directory.
var configPath = ".";
// If --config appears more than once, the last one wins.
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--config" && i + 1 < args.Length) configPath = args[i + 1];
}
builder.Configuration.AddInMemoryCollection(
    new Dictionary<string, string?>
    {
        ["ConfigPath"] = configPath
    });

builder.Services.AddHostedService<Worker>();

var host = builder.Build();
host.Run();
// Reached only after the host has stopped.
return 0;
