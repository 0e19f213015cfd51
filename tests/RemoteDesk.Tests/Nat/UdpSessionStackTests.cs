using System.Net;
using RemoteDesk.Client.Services.Nat;
using RemoteDesk.Client.Session;
using RemoteDesk.Shared.Session;
using Xunit;

namespace RemoteDesk.Tests.Nat;

/// <summary>The direct UDP stack as MainWindow builds it: punched UdpLink → UdpChannel → SecureChannel.</summary>
public class UdpSessionStackTests
{
    /// <summary>
    /// Longer than in the NAT tests because the key exchange and a chunked 40 000-byte transfer
    /// must both finish within it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private static Task<UdpChannel> ChannelOnLink(NatSocket nat)
    {
        var ready = new TaskCompletionSource<UdpChannel>(TaskCreationOptions.RunContinuationsAsynchronously);
        nat.LinkReady += (link, _) =>
        {
            // As MainWindow.OnUdpLinkReady: the channel subscribes before the link starts.
            var channel = new UdpChannel(link);
            link.Start();
            ready.TrySetResult(channel);
        };
        return ready.Task;
    }

    [Fact]
    public async Task Secure_session_over_punched_udp_carries_small_and_chunked_messages_both_ways()
    {
        using var a = new NatSocket();
        using var b = new NatSocket();
        a.Start(); b.Start();
        a.StartListener(); b.StartListener();
        var ca = ChannelOnLink(a);
        var cb = ChannelOnLink(b);
        // Punched both ways, as MainWindow's peers do. LinkReady, not the punch task, yields the
        // channel.
        _ = a.PunchAsync(new IPEndPoint(IPAddress.Loopback, b.LocalPort), 50, 50);
        _ = b.PunchAsync(new IPEndPoint(IPAddress.Loopback, a.LocalPort), 50, 50);

        using var host = new SecureChannel(await ca.WaitAsync(Wait), true);
        using var viewer = new SecureChannel(await cb.WaitAsync(Wait), false);
        using var cts = new CancellationTokenSource(Wait);
        host.BeginHandshake();
        // Both ends must be reading for the key exchange to run.
        var hostRead = Task.Run(() => host.Read(cts.Token));

        var big = new byte[40_000];   // more than one UDP datagram: sent in chunks
        Random.Shared.NextBytes(big);
        host.Send(SessionMessageType.FileChunk, big);
        // The viewer reads on the test thread. The host's pending Read from hostRead receives the
        // chat reply below.
        var (type, payload) = viewer.Read(cts.Token);
        Assert.Equal(SessionMessageType.FileChunk, type);
        Assert.Equal(big, payload);

        // Non-ASCII text checks that ChatPayload's Encode and Decode round-trip it.
        viewer.Send(SessionMessageType.ChatMessage, ChatPayload.Encode("سلام"));
        (type, payload) = await hostRead.WaitAsync(Wait);
        Assert.Equal((SessionMessageType.ChatMessage, "سلام"), (type, ChatPayload.Decode(payload)));
        // Checked only after traffic has passed in both directions, once both handshakes have
        // completed.
        Assert.True(host.IsEncrypted && viewer.IsEncrypted);
    }
}
