// Shared plumbing of the TCP stand-ins (Modbus device, remote panel, PLC): a listener bound to a
// loopback address only, one thread a client, and every client dropped on Dispose.
using System.Net;
using System.Net.Sockets;

namespace StandIns;

public abstract class TcpStandIn : IDisposable
{
    private readonly TcpListener _listener;
    private readonly List<TcpClient> _clients = [];
    private volatile bool _stopped;

    protected TcpStandIn(string ip, int port)
    {
        var address = IPAddress.Parse(ip);
        if (!IPAddress.IsLoopback(address))
            throw new ArgumentException($"stand-ins bind to loopback only, not {ip}");
        _listener = new TcpListener(address, port);
        _listener.Start();
        new Thread(AcceptLoop) { IsBackground = true }.Start();
    }

    /// <summary>The port listened on (useful when 0 was asked for).</summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Serves one client until it leaves; any exception ends that client only.</summary>
    protected abstract void Serve(Stream stream);

    private void AcceptLoop()
    {
        while (!_stopped)
        {
            TcpClient client;
            try { client = _listener.AcceptTcpClient(); }
            catch (Exception) { return; }
            lock (_clients) _clients.Add(client);
            new Thread(() =>
            {
                try { Serve(client.GetStream()); }
                catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException
                                           or System.Security.Authentication.AuthenticationException) { }
                finally
                {
                    lock (_clients) _clients.Remove(client);
                    client.Dispose();
                }
            }) { IsBackground = true }.Start();
        }
    }

    protected static byte[] ReadExact(Stream stream, int length)
    {
        var buffer = new byte[length];
        stream.ReadExactly(buffer);
        return buffer;
    }

    public void Dispose()
    {
        _stopped = true;
        _listener.Stop();
        lock (_clients)
            foreach (var c in _clients) c.Dispose();
    }
}
