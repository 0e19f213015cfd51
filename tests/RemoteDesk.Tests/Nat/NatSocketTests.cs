using System.Net;
using System.Net.Sockets;
using System.Text;
using RemoteDesk.Client.Services.Nat;
using RemoteDesk.Stubs;
using Xunit;

namespace RemoteDesk.Tests.Nat;

public class NatSocketTests
{
    /// <summary>
    /// Upper bound on every await here, so a lost packet fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    /// <summary>LinkReady of one socket: the link, and the first reliable message it carries.</summary>
    private sealed class Ready
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting test from running inline inside the
        /// socket's LinkReady or receive callback.
        /// </summary>
        public readonly TaskCompletionSource<UdpLink> Link = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<string> Data = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public static Ready On(NatSocket nat, bool start = true)
        {
            var r = new Ready();
            nat.LinkReady += (link, _) =>
            {
                // ReliableReceived is hooked before Start, so the first message has a handler.
                // TrySetResult keeps only the first message.
                link.ReliableReceived += d => r.Data.TrySetResult(Encoding.UTF8.GetString(d));
                if (start) link.Start();
                r.Link.TrySetResult(link);
            };
            return r;
        }
    }

    private static IPEndPoint Loopback(NatSocket nat) => new(IPAddress.Loopback, nat.LocalPort);

    [Fact]
    public async Task Stun_and_http_discovery_on_the_socket_find_its_loopback_endpoint_and_a_cone_mapping()
    {
        // The stand-in answers on a port and the next one (the NAT type test's second port).
        int port = FreeUdpPortPair();
        await using var stubs = StubHost.Create(new[]
        {
            "--Stubs:HttpPort=0", "--Stubs:RelayPort=0",
            $"--Stubs:StunPort={port}", $"--Stubs:StunAltPort={port + 1}",
        });
        await stubs.StartAsync();
        var stun = new IPEndPoint(IPAddress.Loopback, port);

        using var nat = new NatSocket();
        nat.Start();
        var pub = await nat.DiscoverViaServerAsync(stun);

        // Loopback has no NAT, so the mapped address is the socket's own bound endpoint.
        Assert.Equal(Loopback(nat), pub);
        Assert.Equal(pub, nat.PublicEndPoint);
        Assert.Equal(NatType.Cone, await nat.DetectNatTypeAsync(stun));
        // The server's address echo, where STUN does not get through.
        Assert.Equal(pub, await nat.DiscoverViaHttpAsync(stubs.Urls.First()));
    }

    [Fact]
    public async Task Two_sockets_punching_each_other_get_links_that_carry_data()
    {
        using var a = new NatSocket();
        using var b = new NatSocket();
        a.Start();
        b.Start();
        a.StartListener();
        b.StartListener();
        var ra = Ready.On(a);
        var rb = Ready.On(b);

        // Both sides punch at once, as two peers behind NATs would. The tasks are not awaited
        // because LinkReady is what the test waits on.
        _ = a.PunchAsync(Loopback(b), 50, 50);
        _ = b.PunchAsync(Loopback(a), 50, 50);
        var linkA = await ra.Link.Task.WaitAsync(Wait);
        var linkB = await rb.Link.Task.WaitAsync(Wait);

        Assert.Equal(Loopback(b), linkA.Peer);
        Assert.Equal(Loopback(a), linkB.Peer);
        Assert.True(a.HasLinkToAddress(IPAddress.Loopback));
        linkA.SendReliable("ping"u8.ToArray());
        linkB.SendReliable("pong"u8.ToArray());
        Assert.Equal("ping", await rb.Data.Task.WaitAsync(Wait));
        Assert.Equal("pong", await ra.Data.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task A_peer_that_restarts_its_link_gets_a_fresh_link_with_its_first_message()
    {
        using var nat = new NatSocket();
        nat.Start();
        nat.StartListener();
        var first = Ready.On(nat, start: false);
        using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        // A punch [0xF0]"PNDR" is answered with [0xF1]"PNDR" and makes a link.
        await peer.SendAsync(new byte[] { 0xF0, (byte)'P', (byte)'N', (byte)'D', (byte)'R' }, Loopback(nat));
        var ack = await peer.ReceiveAsync().WaitAsync(Wait);
        Assert.Equal(new byte[] { 0xF1, (byte)'P', (byte)'N', (byte)'D', (byte)'R' }, ack.Buffer);
        var oldLink = await first.Link.Task.WaitAsync(Wait);
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        oldLink.Closed += () => closed.TrySetResult();

        await peer.SendAsync(Reliable(1, "one"), Loopback(nat));
        Assert.Equal("one", await first.Data.Task.WaitAsync(Wait));

        // Sequence 1 again, over 3 s later: the peer started a new link.
        var second = Ready.On(nat, start: false);
        // 3200 ms puts the repeated sequence just past the 3 s named above.
        await Task.Delay(3200);
        await peer.SendAsync(Reliable(1, "two"), Loopback(nat));

        Assert.NotSame(oldLink, await second.Link.Task.WaitAsync(Wait));
        Assert.Equal("two", await second.Data.Task.WaitAsync(Wait));
        // The replaced link must raise Closed.
        await closed.Task.WaitAsync(Wait);
    }

    /// <summary>UdpLink's reliable packet: [1][seq u32 BE][data].</summary>
    private static byte[] Reliable(uint seq, string text)
    {
        var data = Encoding.UTF8.GetBytes(text);
        var pkt = new byte[5 + data.Length];
        pkt[0] = 1;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(pkt.AsSpan(1), seq);
        data.CopyTo(pkt, 5);
        return pkt;
    }

    /// <summary>
    /// Finds a loopback port whose next port is also free. Port 65535 is skipped because port + 1
    /// would be out of range. After 50 failed tries the SocketException propagates. Both clients
    /// are disposed before returning, so the pair is only likely to stay free.
    /// </summary>
    private static int FreeUdpPortPair()
    {
        for (int i = 0; ; i++)
        {
            using var a = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int port = ((IPEndPoint)a.Client.LocalEndPoint!).Port;
            if (port >= IPEndPoint.MaxPort) continue;
            try { using var b = new UdpClient(new IPEndPoint(IPAddress.Loopback, port + 1)); return port; }
            catch (SocketException) when (i < 50) { }
        }
    }
}
