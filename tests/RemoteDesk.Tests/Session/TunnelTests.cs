using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using RemoteDesk.Client.Session.Tunnel;
using RemoteDesk.Shared.Session;
using Xunit;

namespace RemoteDesk.Tests.Session;

public class TunnelTests
{
    /// <summary>A send callback that hands messages, in order, to the other side's handler (as a session read loop does).</summary>
    private static Action<SessionMessageType, byte[]> Wire(Func<SessionMessageType, byte[], Task> target)
    {
        var q = Channel.CreateUnbounded<(SessionMessageType, byte[])>();
        _ = Task.Run(async () =>
        {
            await foreach (var (t, p) in q.Reader.ReadAllAsync()) await target(t, p);
        });
        return (t, p) => q.Writer.TryWrite((t, p));
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private static (PortForwarder viewer, TunnelHandler host) BackToBack()
    {
        PortForwarder? viewer = null;
        TunnelHandler? host = null;
        host = new TunnelHandler(Wire((t, p) => viewer!.HandleMessageAsync(t, p)));
        viewer = new PortForwarder(Wire((t, p) => host.HandleMessageAsync(t, p)));
        return (viewer, host);
    }

    private static async Task<int> ReadSome(NetworkStream s, byte[] buf)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try { return await s.ReadAsync(buf, cts.Token); }
        catch (IOException) { return 0; }   // a reset counts as closed
    }

    [Fact]
    public async Task A_forwarded_port_reaches_the_host_side_service_and_closes_through_the_tunnel()
    {
        // Echo service on the host side; reports when its connection ends.
        var echo = new TcpListener(IPAddress.Loopback, 0);
        echo.Start();
        var serviceClosed = Task.Run(async () =>
        {
            using var c = await echo.AcceptTcpClientAsync();
            var s = c.GetStream();
            var buf = new byte[1024];
            int n;
            while ((n = await s.ReadAsync(buf)) > 0) await s.WriteAsync(buf.AsMemory(0, n));
        });

        var (viewer, host) = BackToBack();
        using var _v = viewer; using var _h = host;
        var localPort = FreePort();
        viewer.AddForward(localPort, "127.0.0.1", ((IPEndPoint)echo.LocalEndpoint).Port);

        using var app = new TcpClient();
        await app.ConnectAsync(IPAddress.Loopback, localPort);
        var stream = app.GetStream();
        await stream.WriteAsync("hello"u8.ToArray());
        var buf = new byte[64];
        var got = await ReadSome(stream, buf);
        Assert.Equal("hello", System.Text.Encoding.ASCII.GetString(buf, 0, got));

        // The local program hangs up: the host side's connection to the service ends, and so does ours.
        app.Client.Shutdown(SocketShutdown.Send);
        Assert.Same(serviceClosed, await Task.WhenAny(serviceClosed, Task.Delay(5000)));
        Assert.Equal(0, await ReadSome(stream, buf));
        echo.Stop();
    }

    [Fact]
    public async Task A_refused_open_closes_the_local_connection()
    {
        var (viewer, host) = BackToBack();
        using var _v = viewer; using var _h = host;
        var localPort = FreePort();
        viewer.AddForward(localPort, "127.0.0.1", FreePort());   // nothing listens there

        using var app = new TcpClient();
        await app.ConnectAsync(IPAddress.Loopback, localPort);
        Assert.Equal(0, await ReadSome(app.GetStream(), new byte[16]));
    }
}
