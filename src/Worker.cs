/*
 * Runs the scanner service. It waits for io_scanner_config.json in the config directory, builds
 * one shared ArenaManager from it, and starts the ARENA server, one driver per supported device
 * and, optionally, a historian. A single loop then polls every driver, writes per-device health
 * values into the arena about once a second, and sleeps for the shortest configured poll interval.
 * The ARENA server reads driver state back through two callbacks, BuildStatusJson and
 * FetchAlertHistory, which walk the same driver lists.
 */
using WhiskerHmiService.Arena;
using WhiskerHmiService.Drivers;
using WhiskerHmiService.Historian;

namespace WhiskerHmiService;

public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly string _configPath;
    /// <summary>
    /// Null until ExecuteAsync has loaded the config; all drivers, the historian and the health
    /// writes share this one instance.
    /// </summary>
    private ArenaManager? _arena;
    private ArenaServer? _arenaServer;
    private HistorianWriter? _historian;

    /// <summary>
    /// These lists are filled once at startup, in config order; the poll loop, the health lookup
    /// and both server callbacks iterate them.
    /// </summary>
    private readonly List<ModbusTcpDriver> _modbusDrivers = [];
    private readonly List<ArenaTcpDriver> _arenaDrivers = [];
    private readonly List<EthernetIpDriver> _eipDrivers = [];

    public Worker(ILogger<Worker> logger, ILoggerFactory loggerFactory, IConfiguration config)
    {
        _logger = logger;
        _loggerFactory = loggerFactory;
        // Falls back to the current directory when no ConfigPath value is set.
        _configPath = config.GetValue<string>("ConfigPath") ?? ".";
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("WhiskerHMI IO Scanner starting...");

        // NexusSec leaf certs for ARENA_TLS devices load from the config dir.
        Drivers.ArenaTls.BaseDir = Path.GetFullPath(_configPath);

        var configFile = Path.Combine(_configPath, "io_scanner_config.json");
        if (!File.Exists(configFile))
        {
            _logger.LogError("Config file not found: {Path}", configFile);
            _logger.LogInformation("Waiting for config file...");

            // Re-checks every 2 seconds; a stop returns before any arena, server or driver exists.
            while (!File.Exists(configFile) && !stoppingToken.IsCancellationRequested)
                await Task.Delay(2000, stoppingToken);

            if (stoppingToken.IsCancellationRequested)
                return;
        }

        var ioConfig = IoScannerConfig.Load(configFile);
        _logger.LogInformation("Loaded config: {DeviceCount} device(s)", ioConfig.Devices.Count);

        // The seventh size is fixed at 2048 because ArenaConfig has no field for that position;
        // the others come from config in order.
        _arena = new ArenaManager(
            ioConfig.Arena.Di,
            ioConfig.Arena.Dq,
            ioConfig.Arena.Ai,
            ioConfig.Arena.Aq,
            ioConfig.Arena.Mb,
            ioConfig.Arena.Mw,
            2048,
            ioConfig.Arena.Mr);

        // The callbacks read the driver lists at call time, so requests answered before the device
        // loop finishes see only the drivers added so far.
        _arenaServer = new ArenaServer(_arena,
            _loggerFactory.CreateLogger<ArenaServer>(),
            () => BuildStatusJson(),
            () => FetchAlertHistory());

        // Start ARENA server
        _ = Task.Run(() => _arenaServer.StartAsync(
            ioConfig.Server.Host,
            ioConfig.Server.Port,
            stoppingToken));

        // Start device drivers
        foreach (var device in ioConfig.Devices)
        {
            // Protocol must match exactly. Connect runs once here, before the first poll, and the
            // driver is kept whatever Connect achieves, unless it throws.
            if (device.Protocol == "tcp")
            {
                var driver = new ModbusTcpDriver(_arena, device,
                    _loggerFactory.CreateLogger<ModbusTcpDriver>());
                driver.Connect();
                _modbusDrivers.Add(driver);
                _logger.LogInformation("Modbus driver: {Name} ({Ip}:{Port} slave {SlaveId})",
                    device.Name, device.Ip, device.Port, device.SlaveId);
            }
            else if (device.Protocol == "arena_tcp")
            {
                var driver = new ArenaTcpDriver(_arena, device,
                    _loggerFactory.CreateLogger<ArenaTcpDriver>());
                driver.Connect();
                _arenaDrivers.Add(driver);
                _logger.LogInformation("Arena TCP driver: {Name} ({Ip}:{Port})",
                    device.Name, device.Ip, device.Port);
            }
            else if (device.Protocol == "ethernet_ip")
            {
                var driver = new EthernetIpDriver(_arena, device,
                    _loggerFactory.CreateLogger<EthernetIpDriver>());
                driver.Connect();
                _eipDrivers.Add(driver);
                _logger.LogInformation("EtherNet/IP driver: {Name} ({Ip}:{Port} {Plc}, {Tags} tags)",
                    device.Name, device.Ip, device.Port, device.PlcType ?? "ControlLogix", device.Tags.Count);
            }
            else
            {
                // Such devices get no driver, so they are never polled and get no health tags, but
                // their PollIntervalMs still counts toward the loop delay.
                _logger.LogWarning("Unsupported protocol '{Protocol}' for {Name}",
                    device.Protocol, device.Name);
            }
        }

        var totalDrivers = _modbusDrivers.Count + _arenaDrivers.Count + _eipDrivers.Count;
        _logger.LogInformation("IO Scanner running — polling {Count} device(s)", totalDrivers);

        // Historian: tags come from the shared workspace symbols.json.
        if (ioConfig.Historian != null
            && !string.IsNullOrEmpty(ioConfig.Historian.Url))
        {
            // The historian starts only when a URL is configured and symbols.json yields at least
            // one tag.
            var histSymbolsPath = Path.Combine(_configPath, "symbols.json");
            var histTags = HistorianWriter.LoadSymbols(histSymbolsPath, _logger);
            if (histTags.Count > 0)
            {
                _historian = new HistorianWriter(_arena, ioConfig.Historian, histTags,
                    _loggerFactory.CreateLogger<HistorianWriter>());
                _historian.Start(stoppingToken);
            }
            else
                _logger.LogWarning("Historian configured but no tags found in symbols.json");
        }

        // Device health: write the light-guide %MX/%MD bits once a second,
        // independent of the scanner rate (these are health signals,
        // not data — seam-guide → Links & Status).
        var healthDrivers = new List<(IDeviceHealth drv, DeviceHealthConfig cfg)>();
        foreach (var devConfig in ioConfig.Devices)
        {
            // The driver is found by name across Modbus, then ARENA TCP, then EtherNet/IP drivers,
            // so with duplicate names the first match in that order wins.
            if (devConfig.Health is not { } h) continue;
            IDeviceHealth? drv = (IDeviceHealth?)_modbusDrivers.FirstOrDefault(d => d.DeviceName == devConfig.Name)
                              ?? (IDeviceHealth?)_arenaDrivers.FirstOrDefault(d => d.DeviceName == devConfig.Name)
                              ?? (IDeviceHealth?)_eipDrivers.FirstOrDefault(d => d.DeviceName == devConfig.Name);
            if (drv is null) continue;
            healthDrivers.Add((drv, h));
            _logger.LogInformation("Health tags for {Name}: Comm OK=%MX{Ok} Comm Age=%MD{Age} Error Type=%MD{Err}",
                devConfig.Name, h.CommOk, h.CommAge, h.ErrorType);
        }
        // MinValue makes the first pass write health at once.
        var nextHealth = DateTime.MinValue;

        // Main poll loop
        while (!stoppingToken.IsCancellationRequested)
        {
            // Polls run one after another on each pass, so one slow Poll delays the rest and the
            // health write.
            foreach (var driver in _modbusDrivers)
                driver.Poll();
            foreach (var driver in _arenaDrivers)
                driver.Poll();
            foreach (var driver in _eipDrivers)
                driver.Poll();

            if (healthDrivers.Count > 0 && DateTime.UtcNow >= nextHealth)
            {
                // The deadline is set from this write, so writes land at least one second apart,
                // and later when polling runs long.
                nextHealth = DateTime.UtcNow.AddSeconds(1);
                var now = DateTime.UtcNow;
                foreach (var (drv, h) in healthDrivers)
                {
                    var healthy = drv.IsConnected && drv.ErrorType == 0;
                    // Seconds since the last good poll, truncated: 3.7 s gives 3, a future
                    // timestamp clamps to 0, and no success yet gives int.MaxValue.
                    var age = drv.LastSuccessUtc is { } t
                        ? (int)Math.Clamp((now - t).TotalSeconds, 0, int.MaxValue)
                        : int.MaxValue;
                    // Offsets at or past the arena size are skipped; CommOk goes to the Mb arena
                    // as a bool, age and error type to Md.
                    if (h.CommOk < _arena.MbSize) _arena.WriteMb(h.CommOk, healthy);
                    if (h.CommAge < _arena.MdSize) _arena.WriteMd(h.CommAge, age);
                    if (h.ErrorType < _arena.MdSize) _arena.WriteMd(h.ErrorType, drv.ErrorType);
                }
            }

            // Sleep for the minimum poll interval across all devices
            var minInterval = ioConfig.Devices.Count > 0
                ? ioConfig.Devices.Min(d => d.PollIntervalMs)
                : 500;
            try
            {
                // Waits for the smallest PollIntervalMs across all configured devices, floored at
                // 100 ms: intervals 500 and 50 give 100. With no devices it waits 500.
                await Task.Delay(Math.Max(minInterval, 100), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Leaving the loop here lets the cleanup below still run.
                break;
            }
        }

        // Cleanup
        _historian?.Dispose();
        foreach (var driver in _modbusDrivers) driver.Dispose();
        foreach (var driver in _arenaDrivers) driver.Dispose();
        foreach (var driver in _eipDrivers) driver.Dispose();
        _arenaServer?.Dispose();
    }

    /// <summary>
    /// Builds a DeviceStatus for each driver, ARENA TCP first, then EtherNet/IP, then Modbus, and
    /// serializes them with camelCase names for the server's status callback.
    /// </summary>
    private string BuildStatusJson()
    {
        var devices = new List<Drivers.DeviceStatus>();
        foreach (var d in _arenaDrivers)
            devices.Add(new Drivers.DeviceStatus {
                Name = d.DeviceName, Protocol = "arena_tcp",
                Ip = d.Ip, Port = d.Port, Connected = d.IsConnected, LastError = d.LastError });
        foreach (var d in _eipDrivers)
            devices.Add(new Drivers.DeviceStatus {
                Name = d.DeviceName, Protocol = "ethernet_ip",
                Ip = d.Ip, Port = d.Port, Connected = d.IsConnected, LastError = d.LastError });
        foreach (var d in _modbusDrivers)
            devices.Add(new Drivers.DeviceStatus {
                Name = d.DeviceName, Protocol = "tcp",
                Ip = d.Ip, Port = d.Port, Connected = d.IsConnected, LastError = d.LastError });

        return System.Text.Json.JsonSerializer.Serialize(devices,
            new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase });
    }

    // Serve the first connected device's alert history back to the
    // panel; fall back to empty when none is connected.
    private byte[] FetchAlertHistory()
    {
        // Only ARENA TCP drivers are asked, and config order decides which connected one answers.
        foreach (var d in _arenaDrivers)
        {
            if (d.IsConnected)
                return d.ReadRemoteAlertHistory();
        }
        return Array.Empty<byte>();
    }

}
