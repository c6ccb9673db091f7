namespace WhiskerHmiService.Drivers;

/// <summary>
/// Interface for IO drivers that expose connection health state.
/// </summary>
public interface IDeviceHealth
{
    string DeviceName { get; }
    bool IsConnected { get; }
    DateTime? LastSuccessUtc { get; }
    /// <summary>
    /// The interface defines no values for this code.
    /// </summary>
    int ErrorType { get; }
}
