using System.Net;
using System.Net.Sockets;
using RemoteDesk.Client.Session;
using RemoteDesk.Shared.Session;
using Xunit;

namespace RemoteDesk.Tests.Session;

/// <summary>A relay session's channel moving to a direct leg and back, over loopback TCP legs.</summary>
public class MigratingChannelTests
{
    private static (TcpChannel Local, TcpChannel Peer) Leg()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var local = new TcpClient();
        local.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var peer = listener.AcceptTcpClient();
        listener.Stop();
        // Bounds every read in these tests.
        local.ReceiveTimeout = peer.ReceiveTimeout = 8000;
        return (new TcpChannel(local), new TcpChannel(peer));
    }

    [Theory]
    [InlineData(true)]   // the direct leg closes
    [InlineData(false)]  // the direct leg stays silent for more than 3 s
    public void Falls_back_to_the_relay_when_the_direct_leg_closes_or_goes_silent(bool close)
    {
        var (relay, relayPeer) = Leg();
        var (direct, directPeer) = Leg();
        using var channel = new MigratingChannel(relay, "relay", true);
        using var fellBack = new ManualResetEventSlim();
        channel.TransportChanged += (_, fallback) => { if (fallback) fellBack.Set(); };

        channel.MigrateTo(direct, "direct");
        channel.Send(SessionMessageType.ChatMessage, [1]);
        Assert.Equal([1], directPeer.Read(default).Payload);

        if (close) directPeer.Dispose();
        Assert.True(fellBack.Wait(TimeSpan.FromSeconds(7)));
        Assert.Equal("relay", channel.ActiveTransport);
        Assert.False(channel.CanUpgradeNow);   // cool-down after a fallback
        channel.Send(SessionMessageType.ChatMessage, [2]);
        Assert.Equal([2], relayPeer.Read(default).Payload);
        relayPeer.Dispose();
        directPeer.Dispose();
    }

    [Fact]
    public void An_accepted_offer_moves_both_ends_to_the_direct_leg_and_later_messages_still_arrive()
    {
        var (relay, relayPeer) = Leg();
        var (direct, directPeer) = Leg();
        using var host = new MigratingChannel(relay, "relay", true);
        using var viewer = new MigratingChannel(relayPeer, "relay", true);
        using var hostCoord = new UpgradeCoordinator(host, (_, _) => { }, () => { });
        // The viewer's answer reaches the host as the session's read loop hands it on.
        using var viewerCoord = new UpgradeCoordinator(viewer,
            (type, p) => { if (type == SessionMessageType.UpgradeAccept) Task.Run(() => hostCoord.OnAcceptReceived(p[0] == 1)); }, () => { });
        hostCoord.OfferCandidate(direct, "direct");
        viewerCoord.OfferCandidate(directPeer, "direct");

        // The host's offer arrives; each side probes on its own candidate, and each probe completes the other side.
        viewerCoord.OnOfferReceived();
        Assert.True(SpinWait.SpinUntil(() => hostCoord.Upgraded && viewerCoord.Upgraded
            && host.ActiveTransport == "direct" && viewer.ActiveTransport == "direct", 5000));
        host.Send(SessionMessageType.ChatMessage, [7]);
        using var cts = new CancellationTokenSource(5000);
        var (type, payload) = viewer.Read(cts.Token);
        Assert.Equal(SessionMessageType.ChatMessage, type);
        Assert.Equal([7], payload);
    }
}
