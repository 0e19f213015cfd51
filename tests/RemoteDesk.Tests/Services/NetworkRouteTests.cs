using System.Net;
using System.Net.Sockets;
using RemoteDesk.Client.Models;
using RemoteDesk.Client.Services;
using RemoteDesk.Client.Utils;
using Xunit;

namespace RemoteDesk.Tests.Services;

public class NetworkRouteTests
{
    [Fact]
    public async Task Evaluation_reports_the_route_that_reached_the_server_or_throws()
    {
        // Direct mode, so the route reported is Direct regardless of a proxy set by another test.
        HttpFactory.CurrentProxy = new ProxySettings { Mode = NetConnectionMode.Direct };
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Accepts one connection and answers 404. Any HTTP reply counts as reaching the server.
        _ = Task.Run(async () =>
        {
            using var c = await listener.AcceptTcpClientAsync();
            var s = c.GetStream();
            _ = await s.ReadAsync(new byte[4096]);
            await s.WriteAsync("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
        });
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;

        NetworkRoute.SetServer($"http://127.0.0.1:{port}");
        var info = await NetworkRoute.EvaluateAsync("test");
        Assert.Equal(RouteKind.Direct, info.Kind);
        Assert.Equal(IPAddress.Loopback, info.LocalIp);
        // A successful evaluation also becomes NetworkRoute.Current.
        Assert.Same(info, NetworkRoute.Current);

        // With the listener stopped, the connection fails. The failure must throw and reset
        // Current to Unknown.
        listener.Stop();
        await Assert.ThrowsAsync<IOException>(() => NetworkRoute.EvaluateAsync("test"));
        Assert.Equal(RouteKind.Unknown, NetworkRoute.Current.Kind);
    }
}
