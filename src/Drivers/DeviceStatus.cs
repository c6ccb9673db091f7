namespace WhiskerHmiService.Drivers;

/// <summary>
/// Status tracking for HMI devices - driver-side only, doesn't touch Arena.
/// </summary>
public class DeviceStatus
{
    public string Name { get; set; } = "";
    public string Protocol { get; set; } = "";
    public string Ip { get; set; } = "";
    public int Port { get; set; }
    public bool Connected { get; set; }
    public string LastError { get; set; } = "";
}
