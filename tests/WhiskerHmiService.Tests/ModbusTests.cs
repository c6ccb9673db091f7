using Microsoft.Extensions.Logging.Abstractions;
using StandIns;
using WhiskerHmiService.Arena;
using WhiskerHmiService.Drivers;
using static WhiskerHmiService.Tests.TestSupport;

namespace WhiskerHmiService.Tests;

/// <summary>ModbusTcpDriver as the Worker drives it, against the Modbus device stand-in.</summary>
public class ModbusTests
{
    private static DeviceConfig Config(int port) => new()
    {
        Name = "skid", Ip = "127.0.0.1", Port = port,
        Registers =
        [
            new() { Arena = "di", Addr = 200, Type = "uint16", ArenaOffset = 5 },
            new() { Arena = "di", Addr = 201, Bit = 3, ArenaOffset = 6 },
            new() { Arena = "di", Addr = 201, Bit = 2, ArenaOffset = 7 },
            new() { Arena = "dq", Addr = 202, Bit = 0, ArenaOffset = 8 },
            new() { Arena = "ai", Addr = 203, Type = "uint16", ArenaOffset = 9 },
        ],
    };

    [Fact]
    public void Poll_MapsHoldingRegistersIntoTheArena()
    {
        int port = FreePort();
        using var device = new ModbusDevice("127.0.0.1", port,
            new() { [200] = 7, [201] = 0b1000, [202] = 1, [203] = 65535 });
        var arena = new ArenaManager();
        using var driver = new ModbusTcpDriver(arena, Config(port), NullLogger.Instance);

        driver.Connect();
        driver.Poll();

        Assert.True(driver.IsConnected);
        Assert.True(arena.ReadDi(5));
        Assert.True(arena.ReadDi(6));
        Assert.False(arena.ReadDi(7));
        Assert.True(arena.ReadDq(8));
        Assert.Equal(65535, arena.ReadAi(9));
        Assert.NotNull(driver.LastSuccessUtc);
    }

    [Fact]
    public void DeviceNotListening_ConnLostAndNoRetryBeforeBackoff()
    {
        int port = FreePort();
        using var driver = new ModbusTcpDriver(new ArenaManager(), Config(port), NullLogger.Instance);

        driver.Connect();
        Assert.False(driver.IsConnected);
        Assert.Equal(HealthError.ConnLost, driver.ErrorType);

        using var device = new ModbusDevice("127.0.0.1", port, new() { [200] = 0, [201] = 0, [202] = 0, [203] = 0 });
        driver.Poll();
        Assert.False(driver.IsConnected);
    }

    [Fact]
    public void DeviceDropsWhilePolled_DriverGoesDisconnected()
    {
        int port = FreePort();
        var device = new ModbusDevice("127.0.0.1", port, new() { [200] = 0, [201] = 0, [202] = 0, [203] = 0 });
        using var driver = new ModbusTcpDriver(new ArenaManager(), Config(port), NullLogger.Instance);
        driver.Connect();
        driver.Poll();
        Assert.True(driver.IsConnected);

        device.Dispose();
        driver.Poll();

        Assert.False(driver.IsConnected);
        Assert.Equal(HealthError.ConnLost, driver.ErrorType);
        Assert.NotEmpty(driver.LastError);
    }

    [Fact]
    public void ExceptionAnswer_ReportsADeviceError_ThoughTheReconnectSucceeds()
    {
        int port = FreePort();
        // 201..203 are mapped but the device has only 200, so it answers with an exception.
        using var device = new ModbusDevice("127.0.0.1", port, new() { [200] = 1 });
        using var driver = new ModbusTcpDriver(new ArenaManager(), Config(port), NullLogger.Instance);
        driver.Connect();

        driver.Poll();

        Assert.True(driver.IsConnected);
        Assert.Equal(HealthError.Device, driver.ErrorType);
        Assert.NotEmpty(driver.LastError);
    }
}
