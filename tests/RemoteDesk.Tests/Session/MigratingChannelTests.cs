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
    public void Peer_probe_on_the_candidate_completes_the_upgrade_and_later_messages_still_arrive()
    {
        var (relay, relayPeer) = Leg();
        var (direct, directPeer) = Leg();
        using var channel = new MigratingChannel(relay, "relay", true);
        using var coord = new UpgradeCoordinator(channel, (_, _) => { }, () => { });

        coord.OfferCandidate(direct, "direct");
        coord.OnAcceptReceived(true);
        // Our own probe goes out on the candidate, not on the relay.
        Assert.Equal(SessionMessageType.UpgradeProbe, directPeer.Read(default).Type);
        Assert.False(coord.Upgraded);

        directPeer.Send(SessionMessageType.UpgradeProbe, []);
        directPeer.Send(SessionMessageType.ChatMessage, [7]);
        // Upgraded is set just before the channel moves over.
        Assert.True(SpinWait.SpinUntil(() => coord.Upgraded && channel.ActiveTransport == "direct", 5000));
        using var cts = new CancellationTokenSource(5000);
        var (type, payload) = channel.Read(cts.Token);
        Assert.Equal(SessionMessageType.ChatMessage, type);
        Assert.Equal([7], payload);
        relayPeer.Dispose();
        directPeer.Dispose();
    }
}
