// Command line of the stand-ins; each runs on loopback until Ctrl+C.
using StandIns;

var rest = args.Skip(1).ToArray();
var options = rest.Where(a => a.StartsWith("--")).ToList();
string? Option(string name) => rest.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
var plain = rest.Where((a, i) => !a.StartsWith("--") && (i == 0 || !rest[i - 1].StartsWith("--"))).ToArray();

IDisposable server;
switch (args.FirstOrDefault())
{
    case "modbus":      // modbus <ip> <port> <addr=value>...
        server = new ModbusDevice(plain[0], int.Parse(plain[1]),
            plain.Skip(2).Select(r => r.Split('=')).ToDictionary(r => int.Parse(r[0]), r => ushort.Parse(r[1])));
        break;
    case "panel":       // panel <ip> <port> [--tls <factory-dir>] [--alerts <file>] <area:index=value>...
        server = new Panel(plain[0], int.Parse(plain[1]), plain.Skip(2), Option("--tls"), Option("--alerts"));
        break;
    case "plc":         // plc <ip> <name:TYPE=value>...
        server = new Plc(plain[0], plain.Skip(1));
        break;
    case "influxdb":    // influxdb <ip> <port> <token> <org> [bucket[:everySeconds]]...
        server = new InfluxDb(plain[0], int.Parse(plain[1]), plain[2], plain[3], plain.Skip(4));
        break;
    case "factory":     // factory <out-dir> <station> [--hmi-auth] [--panel-ip <ip>]; passphrase in WHISKER_PANEL_PASSPHRASE
        Console.WriteLine(Factory.Make(plain[0], plain[1],
            Environment.GetEnvironmentVariable("WHISKER_PANEL_PASSPHRASE") ?? "", options.Contains("--hmi-auth"),
            Option("--panel-ip") ?? "127.0.0.1"));
        return 0;
    default:
        Console.Error.WriteLine("usage: StandIns modbus|panel|plc|influxdb|factory ...");
        return 2;
}

Console.WriteLine($"{args[0]} stand-in running; Ctrl+C ends it");
using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
stop.Wait();
server.Dispose();
return 0;
