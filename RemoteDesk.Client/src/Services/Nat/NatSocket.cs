using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace RemoteDesk.Client.Services.Nat;

/// <summary>
/// The one UDP socket of direct sessions. STUN discovery and the NAT type test run on it first
/// (StunClient reads the socket itself, so they come before StartListener); after StartListener a
/// single receive loop hands STUN answers, punch packets and UdpLink traffic to their owners.
/// Punch packets are 5 bytes: kind (0xF0 punch, 0xF1 answer) then "PNDR"; the kinds stay clear of
/// UdpLink's 0–3 and of STUN, whose first byte is 0x00 or 0x01.
/// </summary>
public sealed class NatSocket : IDisposable
{
    private const byte KindPunch = 0xF0;
    private const byte KindPunchAck = 0xF1;
    private static readonly byte[] PunchMagic = "PNDR"u8.ToArray();

    /// <summary>
    /// _WSAIOW(IOC_VENDOR, 12): with it off, an ICMP port-unreachable no longer fails the next
    /// receive on Windows.
    /// </summary>
    private const int SioUdpConnReset = unchecked((int)0x9800000C);
    private const uint MagicCookie = 0x2112A442;
    /// <summary>The NAT type test asks the same STUN server on its port + 1 (3478 and 3479).</summary>
    private const int AltStunPortOffset = 1;
    /// <summary>Mapping refresh; also keeps the NAT binding alive between sessions.</summary>
    private const int RefreshMs = 25000;
    /// <summary>Links that were never started (no watchdog of their own) are dropped after this silence.</summary>
    private const int StaleLinkMs = 30000;
    private const int PredictRange = 4;

    private UdpClient? _udp;
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<IPEndPoint, UdpLink> _links = new();
    private int _listening;
    private int _disposed;
    private volatile NatType _natType = NatType.Unknown;
    /// <summary>The STUN server that answered discovery; the listener refreshes the mapping there.</summary>
    private (string Host, int Port)? _refreshServer;
    private volatile IPEndPoint? _refreshEp;
    private volatile byte[]? _refreshTxId;

    public IPEndPoint? PublicEndPoint { get; private set; }

    public event Action<IPEndPoint>? PunchSucceeded;
    public event Action<string>? Log;
    public event Action<UdpLink, IPEndPoint>? LinkReady;
    public event Action<IPEndPoint>? PublicEndpointChanged;

    private UdpClient Udp => _udp ?? throw new InvalidOperationException("NatSocket.Start has not run.");

    internal int LocalPort => ((IPEndPoint)Udp.Client.LocalEndPoint!).Port;

    public void Start()
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        if (OperatingSystem.IsWindows())
            _udp.Client.IOControl(SioUdpConnReset, new byte[4], null);
    }

    public async Task<IPEndPoint?> DiscoverViaServerAsync(IPEndPoint stun)
    {
        var server = (stun.Address.ToString(), stun.Port);
        var r = await StunClient.DiscoverAsync(Udp, new[] { server });
        return Found(r, server);
    }

    public async Task<IPEndPoint?> DiscoverPublicAsync()
    {
        // One server at a time, so the one that answered is known for the refresh.
        foreach (var server in StunClient.PublicServers)
        {
            var r = await StunClient.DiscoverAsync(Udp, new[] { server });
            if (r != null) return Found(r, server);
        }
        return null;
    }

    /// <summary>
    /// <c>GET {baseUrl}/api/net/whoami</c> → <c>{"ip":"203.0.113.5"}</c>, the address the server saw.
    /// The port is this socket's local one, so the result is only right behind a port-keeping NAT.
    /// </summary>
    public async Task<IPEndPoint?> DiscoverViaHttpAsync(string baseUrl)
    {
        try
        {
            using var http = HttpFactory.Create(TimeSpan.FromSeconds(10));
            var json = await http.GetStringAsync(baseUrl.TrimEnd('/') + "/api/net/whoami");
            using var doc = JsonDocument.Parse(json);
            if (!IPAddress.TryParse(doc.RootElement.GetProperty("ip").GetString(), out var ip)) return null;
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            if (ip.AddressFamily != AddressFamily.InterNetwork) return null;
            return PublicEndPoint = new IPEndPoint(ip, LocalPort);
        }
        catch (Exception ex)
        {
            Log?.Invoke("HTTP echo ناموفق: " + ex.Message);
            return null;
        }
    }

    public async Task<NatType> DetectNatTypeAsync(IPEndPoint stun)
    {
        var host = stun.Address.ToString();
        var a = await StunClient.DiscoverAsync(Udp, new[] { (host, stun.Port) });
        var b = await StunClient.DiscoverAsync(Udp, new[] { (host, stun.Port + AltStunPortOffset) });
        return Classify(a?.PublicEndPoint, b?.PublicEndPoint);
    }

    public async Task<NatType> DetectNatTypeViaPublicAsync()
    {
        var seen = new List<IPEndPoint>();
        foreach (var server in StunClient.PublicServers)
        {
            var r = await StunClient.DiscoverAsync(Udp, new[] { server });
            if (r != null) seen.Add(r.PublicEndPoint);
            if (seen.Count == 2) break;
        }
        return Classify(seen.ElementAtOrDefault(0), seen.ElementAtOrDefault(1));
    }

    private NatType Classify(IPEndPoint? a, IPEndPoint? b)
        => _natType = a == null || b == null ? NatType.Unknown
                    : a.Equals(b) ? NatType.Cone : NatType.Symmetric;

    private IPEndPoint? Found(StunResult? r, (string Host, int Port) server)
    {
        if (r == null) return null;
        _refreshServer = server;
        return PublicEndPoint = r.PublicEndPoint;
    }

    public void StartListener()
    {
        if (Interlocked.Exchange(ref _listening, 1) == 1) return;
        _ = Task.Run(ReceiveLoop);
        _ = Task.Run(RefreshLoop);
    }

    /// <summary>
    /// Sends punch packets to the peer until a link to its address exists. Unless our NAT is known
    /// to be Cone, the ports next to the peer's are tried too, in case its NAT moved the port.
    /// </summary>
    public async Task PunchAsync(IPEndPoint peer, int count, int intervalMs)
    {
        var targets = new List<IPEndPoint> { peer };
        // Loopback has no NAT in between, so there is nothing to predict.
        if (_natType != NatType.Cone && !IPAddress.IsLoopback(peer.Address))
            for (int k = 1; k <= PredictRange; k++)
                foreach (var p in new[] { peer.Port + k, peer.Port - k })
                    if (p is > 0 and <= IPEndPoint.MaxPort) targets.Add(new IPEndPoint(peer.Address, p));

        var pkt = Packet(KindPunch);
        for (int i = 0; i < count && !_cts.IsCancellationRequested; i++)
        {
            if (HasLinkToAddress(peer.Address)) return;
            foreach (var t in targets) Send(pkt, t);
            try { await Task.Delay(intervalMs, _cts.Token); }
            catch (OperationCanceledException) { return; }
        }
        if (!HasLinkToAddress(peer.Address))
            Log?.Invoke($"punch به {peer} پس از {count} بار بی\u200Cپاسخ ماند.");
    }

    public bool HasLinkToAddress(IPAddress address)
        => _links.Keys.Any(ep => ep.Address.Equals(address));

    private async Task ReceiveLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await Udp.ReceiveAsync(_cts.Token); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            // Where SIO_UDP_CONNRESET is not available an ICMP error surfaces here; the socket is fine.
            catch (SocketException) { continue; }
            try { OnDatagram(r.Buffer, r.RemoteEndPoint); }
            catch (Exception ex) { Log?.Invoke("خطا در پردازشِ بسته\u200Cی UDP: " + ex.Message); }
        }
    }

    private void OnDatagram(byte[] buf, IPEndPoint from)
    {
        if (IsStun(buf) && from.Equals(_refreshEp))
        {
            if (_refreshTxId is { } tx && StunClient.ParseResponse(buf, tx) is { } mapped)
            {
                _refreshTxId = null;
                var old = PublicEndPoint;
                if (!mapped.Equals(old))
                {
                    PublicEndPoint = mapped;
                    Log?.Invoke($"آدرسِ عمومی عوض شد: {old} → {mapped}");
                    PublicEndpointChanged?.Invoke(mapped);
                }
            }
            return;
        }

        if (buf.Length == 1 + PunchMagic.Length && buf[0] is KindPunch or KindPunchAck
            && buf.AsSpan(1).SequenceEqual(PunchMagic))
        {
            // Every punch is answered, also once the link exists, in case our first answer was lost.
            if (buf[0] == KindPunch) Send(Packet(KindPunchAck), from);
            if (!_links.ContainsKey(from)) AddLink(from, null);
            return;
        }

        // Datagrams from endpoints without a link are dropped; a reliable sender resends them.
        if (_links.TryGetValue(from, out var link)) link.Deliver(buf);
    }

    private static bool IsStun(byte[] buf)
        => buf.Length >= 20 && (buf[0] & 0xC0) == 0
           && BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(4)) == MagicCookie;

    private void AddLink(IPEndPoint ep, byte[]? restartDatagram)
    {
        var link = new UdpLink(Udp, ep);
        link.Log += m => Log?.Invoke(m);
        link.Closed += () => _links.TryRemove(new KeyValuePair<IPEndPoint, UdpLink>(ep, link));
        link.PeerRestarted += buf =>
        {
            // The replacement goes in before the old link closes, so its Closed leaves it alone.
            var old = link;
            AddLink(ep, buf);
            old.Dispose();
        };
        _links[ep] = link;
        if (restartDatagram == null)
        {
            Log?.Invoke($"پاسخِ punch از {ep} رسید — لینکِ UDP برقرار شد.");
            PunchSucceeded?.Invoke(ep);
        }
        LinkReady?.Invoke(link, ep);
        // Delivered only after LinkReady, once the session above has subscribed to the link.
        if (restartDatagram != null) link.Deliver(restartDatagram);
    }

    private async Task RefreshLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            try { await Task.Delay(RefreshMs, _cts.Token); }
            catch (OperationCanceledException) { break; }

            long now = Environment.TickCount64;
            foreach (var l in _links.Values)
                if (now - l.LastReceiveTick > StaleLinkMs) l.Dispose();

            if (_refreshServer is not { } server) continue;
            try
            {
                var addresses = await Dns.GetHostAddressesAsync(server.Host, _cts.Token);
                var ip = Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork);
                if (ip is null) continue;
                var req = StunClient.BuildBindingRequest(out var txId);
                _refreshEp = new IPEndPoint(ip, server.Port);
                _refreshTxId = txId;
                Send(req, _refreshEp);
            }
            catch (OperationCanceledException) { break; }
            catch { }
        }
    }

    private static byte[] Packet(byte kind)
    {
        var pkt = new byte[1 + PunchMagic.Length];
        pkt[0] = kind;
        PunchMagic.CopyTo(pkt, 1);
        return pkt;
    }

    private void Send(byte[] pkt, IPEndPoint to)
    {
        try { Udp.Send(pkt, pkt.Length, to); }
        catch { }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        try { _cts.Cancel(); } catch { }
        foreach (var l in _links.Values) l.Dispose();
        _udp?.Dispose();
    }
}
