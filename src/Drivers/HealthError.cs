using System.Net.Sockets;
using System.Security.Authentication;

namespace WhiskerHmiService.Drivers;

/// <summary>
/// Classifies driver failures into the ErrorType codes the Arena panel can
/// display:
///   0 None          — no error
///   1 Timeout       — connect or read timed out
///   2 ConnLost      — connection lost / device unreachable / bad credentials
///   3 Protocol      — protocol-level error (invalid data received)
///   4 Device        — device-reported fault
///   5 Config        — driver config invalid (address syntax, range,
///                     missing file)
/// Shared by every binding.
/// </summary>
public static class HealthError
{
    public const int None = 0;
    public const int Timeout = 1;
    public const int ConnLost = 2;
    public const int Protocol = 3;
    public const int Device = 4;
    public const int Config = 5;

    /// <summary>Classify an exception from a driver operation.</summary>
    public static int Classify(Exception ex)
    {
        switch (ex)
        {
            // Timeouts first, so they read as Timeout rather than a connection loss.
            case TimeoutException:
            // Listed ahead of the general IOException and SocketException cases, which would
            // otherwise catch timeouts as ConnLost.
            case SocketException { SocketErrorCode: SocketError.TimedOut }:
            case IOException io when io.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut }:
                return Timeout;

            // Config: the operator must fix the configuration
            case FileNotFoundException:
            case FormatException:
            // Also catches ArgumentNullException and ArgumentOutOfRangeException, which derive
            // from ArgumentException.
            case ArgumentException:
                return Config;

            // Protocol: a reachable peer answered with data that could not be parsed
            case InvalidDataException:
                return Protocol;

            // Gone: socket-level failure, stream over a dropped socket
            case IOException:
            case ObjectDisposedException:
            case AuthenticationException:
            case SocketException:
                return ConnLost;
        }

        // Device: the peer answered but rejected the operation — matched by type name
        // for Modbus exceptions, not a hard dependency.
        return ex.GetType().Name.Contains("Modbus", StringComparison.OrdinalIgnoreCase)
            ? Device : ConnLost;
    }

    /// <summary>Reconnect backoff: 5,10,15s then capped. Keyed on the failure count,
    /// not elapsed time.</summary>
    public static TimeSpan Backoff(int failures) =>
        TimeSpan.FromSeconds(Math.Clamp(5 * failures, 5, 15));
}
