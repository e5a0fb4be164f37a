using System.Net;
using System.Net.Sockets;

namespace Ozeki.Tests;

/// <summary>
/// A loopback TCP relay in front of the hub stand-in that can drop: it stops listening and resets
/// every open connection, as a lost network does, and can come up again on the same port.
/// </summary>
public sealed class DroppingProxy
{
    private readonly int _target;
    private readonly List<TcpClient> _connections = new();
    private TcpListener? _listener;

    public int Port { get; } = HubFixture.FreePort();

    public DroppingProxy(int target)
    {
        _target = target;
        Up();
    }

    public void Up()
    {
        var listener = new TcpListener(IPAddress.Loopback, Port);
        listener.Start();
        _listener = listener;
        Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                var server = new TcpClient();
                await server.ConnectAsync(IPAddress.Loopback, _target);
                lock (_connections)
                {
                    _connections.AddRange([client, server]);
                }
                _ = client.GetStream().CopyToAsync(server.GetStream());
                _ = server.GetStream().CopyToAsync(client.GetStream());
            }
        });
    }

    public void Drop()
    {
        _listener!.Stop();
        lock (_connections)
        {
            foreach (var connection in _connections)
            {
                connection.LingerState = new LingerOption(true, 0);
                connection.Close();
            }
            _connections.Clear();
        }
    }
}
