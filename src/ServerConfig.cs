/*
 * Host and port where Worker starts the ARENA server.
 */
namespace WhiskerHmiService;

public class ServerConfig
{
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 5000;
}
