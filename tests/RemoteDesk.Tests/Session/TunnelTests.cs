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
        // An unbounded channel keeps send order, and TryWrite does not fail while the writer is
        // open.
        var q = Channel.CreateUnbounded<(SessionMessageType, byte[])>();
        _ = Task.Run(async () =>
        {
            // Handlers are awaited one at a time, so each message is handled only after the
            // previous one.
            await foreach (var (t, p) in q.Reader.ReadAllAsync()) await target(t, p);
        });
        return (t, p) => q.Writer.TryWrite((t, p));
    }

    private static (PortForwarder viewer, TunnelHandler host) BackToBack()
    {
        // Each side's wire targets the other side, which is not created yet. viewer! is used only
        // when a message arrives, after both are assigned.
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
    public async Task A_refused_open_closes_the_local_connection()
    {
        var (viewer, host) = BackToBack();
        using var _v = viewer; using var _h = host;
        var localPort = HostViewerTests.FreePort();
        viewer.AddForward(localPort, "127.0.0.1", HostViewerTests.FreePort());   // nothing listens there

        using var app = new TcpClient();
        await app.ConnectAsync(IPAddress.Loopback, localPort);
        // 0 means the forwarder closed the app's connection. A 5 s timeout throws instead and
        // fails the test.
        Assert.Equal(0, await ReadSome(app.GetStream(), new byte[16]));
    }
}
