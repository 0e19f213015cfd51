/*
 * Finds other instances on the local network over UDP and keeps a live list of them. Start binds a
 * shared listener on the discovery port, begins a background receive loop and starts two timers:
 * one broadcasts this instance's identity every three seconds and one prunes stale peers every
 * five. Incoming packets are either gateway announcements, passed on through GatewayAnnounced, or
 * peer wire records stored in _peers keyed by instance. Any add or removal raises PeersChanged
 * with a fresh snapshot of the list.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

using System.Text.Json;
using RemoteDesk.Shared.Gateway;

namespace RemoteDesk.Client.Services;

public sealed record DiscoveredPeer(string Id, string Name, string Ip, int Port);

/// <summary>کشفِ پایدار در شبکه‌ی محلی: همه روی پورت اشتراکیِ UDP گوش می‌دهند و هر سه ثانیه خودشان را پخش می‌کنند.</summary>
public sealed class LanDiscovery : IDisposable
{
    // udp.
    private const int DiscoveryPort = 8586;
    /// <summary>
    /// Random per-process tag sent in every broadcast so the receive loop can drop its own packets
    /// even when _id is shared with other instances.
    /// </summary>
    private readonly string _instanceId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Keyed by sender instance, not by Id, so two instances with the same Id stay separate; Seen
    /// holds the last UTC receive time used by Prune.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DiscoveredPeer Peer, DateTime Seen)> _peers = new();
    private UdpClient? _rx;
    private CancellationTokenSource? _cts;
    private Timer? _broadcastTimer, _pruneTimer;
    private volatile int _port;
    private volatile HashSet<string> _localIps = [];   // IPهای خودمون؛ وگرنه خودت به‌عنوان پیرِ دیگر می‌آیی
    private volatile string _id = "", _name = "";

    public event Action<IReadOnlyList<DiscoveredPeer>>? PeersChanged;
    public event Action<GatewayAnnouncement, string>? GatewayAnnounced;

    public void Start(string name, int listenPort)
    {
        _name = name;
        _port = listenPort;
        CollectLocalIps();
        _cts = new CancellationTokenSource();
        _rx = new UdpClient();
        // ReuseAddress with ExclusiveAddressUse off lets several processes on one machine bind the
        // same discovery port and all get the broadcasts.
        _rx.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _rx.ExclusiveAddressUse = false;
        _rx.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
        _ = Task.Run(() => ReceiveLoop(_cts.Token));
        // Due time 0 sends the first announcement at once; each tick reads the current _id, _name
        // and _port, so SetIdentity takes effect on the next broadcast.
        _broadcastTimer = new Timer(_ => Broadcast(), null, 0, 3000);
        _pruneTimer = new Timer(_ => Prune(), null, 5000, 5000);
    }

    public void SetIdentity(string id, string name) { _id = id; _name = name; }

    private void Broadcast()
    {
        try
        {
            var data = JsonSerializer.SerializeToUtf8Bytes(new Wire(_instanceId, _id, _name, _port));
            // A new short-lived socket per send keeps broadcasting apart from the bound receive
            // socket.
            using var c = new UdpClient { EnableBroadcast = true };
            c.Send(data, data.Length, new IPEndPoint(IPAddress.Broadcast, DiscoveryPort));
        }
        catch { }
    }

    private async Task ReceiveLoop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var res = await _rx!.ReceiveAsync(ct);
                try
                {
                    // پیامِ گیت‌وی نوعِ متفاوت دارد: «peldenor-gw» جستجوی سریع، بعد دِسِریالیز.
                    if (res.Buffer.Length < 2048 && Encoding.UTF8.GetString(res.Buffer).Contains("peldenor-gw", StringComparison.Ordinal))
                    {
                        // Gateway packets are checked by IsValid and never enter _peers.
                        var gw = JsonSerializer.Deserialize<GatewayAnnouncement>(res.Buffer);
                        if (gw is not null && gw.IsValid) GatewayAnnounced?.Invoke(gw, res.RemoteEndPoint.Address.ToString());
                        continue;
                    }
                    var w = JsonSerializer.Deserialize<Wire>(res.Buffer);
                    // Also skips any packet that deserializes to null, so it changes nothing.
                    if (w is null || w.Instance == _instanceId) continue;   // پیامِ خودمون
                    var ip = res.RemoteEndPoint.Address.ToString();
                    if (_localIps.Contains(ip)) continue;                   // به IPِ خودت رسیده
                    _peers[w.Instance] = (new DiscoveredPeer(w.Id, w.Name, ip, w.Port), DateTime.UtcNow);
                    RaiseChanged();
                }
                catch { }
            }
        }
        catch (OperationCanceledException) { }
        catch { }
    }

    private void Prune()
    {
        var cutoff = DateTime.UtcNow.AddSeconds(-10);   // بیش از سه‌برابرِ بازه‌ی پخش
        var changed = false;
        // With a 10 second cutoff and a 5 second tick, a peer last seen at t=0 is removed at some
        // point between t=10 and t=15.
        foreach (var kv in _peers)
            if (kv.Value.Seen < cutoff && _peers.TryRemove(kv.Key, out _)) changed = true;
        if (changed) RaiseChanged();
    }

    public void RefreshLocalIps() => CollectLocalIps();

    private void CollectLocalIps()
    {
        var set = new HashSet<string> { "127.0.0.1" };
        try
        {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                foreach (var u in ni.GetIPProperties().UnicastAddresses)
                    if (u.Address.AddressFamily == AddressFamily.InterNetwork) set.Add(u.Address.ToString());
        }
        catch { }
        // The set is built apart and then swapped in as one reference, so the receive loop never
        // sees a half-filled set.
        _localIps = set;
    }

    /// <summary>
    /// Sends a copied list, so handlers never iterate the live dictionary while other threads
    /// change it.
    /// </summary>
    private void RaiseChanged() => PeersChanged?.Invoke([.. _peers.Values.Select(v => v.Peer)]);

    public void Dispose()
    {
        // Cancelling first ends the pending ReceiveAsync; the timers and socket are disposed after
        // it.
        try { _cts?.Cancel(); } catch { }
        try { _broadcastTimer?.Dispose(); } catch { }
        try { _pruneTimer?.Dispose(); } catch { }
        try { _rx?.Dispose(); } catch { }
    }

    private sealed record Wire(string Instance, string Id, string Name, int Port);
}
