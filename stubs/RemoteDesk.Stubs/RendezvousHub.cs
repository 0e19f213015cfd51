// Stand-in rendezvous hub for PeldeNor (not the real service): see RendezvousHub.
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR;
using RemoteDesk.Shared;
using RemoteDesk.Shared.Gateway;
using RemoteDesk.Shared.Relay;

namespace RemoteDesk.Stubs;

/// <summary>
/// Stand-in rendezvous hub (not the real service), SignalR at /rendezvous, in memory: registers
/// devices under 9-digit ids with a secret, passes connection requests, challenges and answers
/// between viewer and host, gives both sides of an accepted request the same session token, and
/// hands out punch addresses and allocations on the stand-in relay. It answers unpaid (tier
/// "free", limits from <see cref="StubSettings"/>) and is not a gateway.
/// </summary>
public sealed class RendezvousHub(RendezvousState state, StubSettings settings, IEnumerable<IHostedService> hosted,
    ILogger<RendezvousHub> log) : Hub<IRendezvousClient>
{
    /// <summary>Compared word for word by the viewer (MainWindow.HubEvents.cs).</summary>
    public const string RejectedText = "درخواست اتصال رد شد (رمز نادرست یا عدم تأیید).";
    private const string OfflineText = "مقصد آنلاین نیست.";
    private const string FreeTier = "free";

    public override async Task OnConnectedAsync()
    {
        var ip = Context.GetHttpContext()?.Connection.RemoteIpAddress;
        lock (state) state.Peers[Context.ConnectionId] = new Peer(Context.ConnectionId, ip?.MapToIPv4().ToString() ?? "");
        await base.OnConnectedAsync();
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        lock (state)
        {
            if (state.Peers.Remove(Context.ConnectionId, out var me) && me.Id != null
                && state.Online.GetValueOrDefault(me.Id) == Context.ConnectionId)
                state.Online.Remove(me.Id);
        }
        await SendPeersAsync();
        await base.OnDisconnectedAsync(exception);
    }

    /// <summary>
    /// No id: a new one with a new secret. A known id needs its secret; an unknown id that comes
    /// with a secret is taken as it is (the stand-in forgets everything when it stops). The id's
    /// older connection, if any, gets RegistrationLost("duplicate|&lt;new address&gt;").
    /// </summary>
    public async Task<RegisterResult> Register(string? existingId, string? secret, string displayName, int listenPort)
    {
        var id = Norm(existingId);
        var newSecret = "";
        string? older;
        Peer me;
        lock (state)
        {
            if (id.Length == 0 || (!state.Devices.ContainsKey(id) && string.IsNullOrEmpty(secret)))
            {
                do id = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
                while (state.Devices.ContainsKey(id));
                newSecret = RandomNumberGenerator.GetHexString(32, true);
                state.Devices[id] = new Device(newSecret);
            }
            else if (state.Devices.TryGetValue(id, out var known) && known.Secret != secret)
                return new RegisterResult(false, id, "کلیدِ این شناسه درست نیست.");
            else if (!state.Devices.ContainsKey(id))
                state.Devices[id] = new Device(secret!);
            state.Devices[id].DisplayName = displayName;

            me = state.Peers[Context.ConnectionId];
            if (me.Id != null && me.Id != id && state.Online.GetValueOrDefault(me.Id) == Context.ConnectionId)
                state.Online.Remove(me.Id);
            older = state.Online.GetValueOrDefault(id);
            if (older == Context.ConnectionId) older = null;
            if (older != null && state.Peers.TryGetValue(older, out var old)) old.Id = null;
            state.Online[id] = Context.ConnectionId;
            me.Id = id;
            me.DisplayName = displayName;
            me.ListenPort = listenPort;
        }
        log.LogInformation("Registered {Id} ({Name}){New}", id, displayName, newSecret.Length > 0 ? " new" : "");
        if (older != null) await Clients.Client(older).RegistrationLost("duplicate|" + me.RemoteIp);
        await SendPeersAsync();
        return new RegisterResult(true, id, null, newSecret.Length > 0, newSecret);
    }

    /// <summary>The QualityPolicy JSON from the settings, or "".</summary>
    public string GetClientConfig() => settings.QualityPolicyJson ?? "";

    public PeerLookupResult LookupPeer(string peerId)
    {
        var id = Norm(peerId);
        lock (state)
        {
            if (!state.Devices.TryGetValue(id, out var device)) return new PeerLookupResult(PeerLookupStatus.Unknown, null);
            return new PeerLookupResult(state.Online.ContainsKey(id) ? PeerLookupStatus.Online : PeerLookupStatus.KnownButOffline,
                device.DisplayName);
        }
    }

    public async Task RequestConnection(string targetId, string? passwordField)
    {
        Peer? me, host;
        lock (state)
        {
            me = Registered(Context.ConnectionId);
            host = OnlinePeer(targetId);
            if (me != null && host != null)
                state.Pending[(host.Id!, Context.ConnectionId)] = state.Pending.GetValueOrDefault((host.Id!, Context.ConnectionId)) + 1;
        }
        if (me == null || host == null)
        {
            await Clients.Caller.ConnectionRejected(targetId, me == null ? "این دستگاه در سرور ثبت نیست." : OfflineText);
            return;
        }
        await Clients.Client(host.ConnectionId).IncomingConnectionRequest(
            new ConnectionRequest(me.Id!, me.DisplayName, Context.ConnectionId, passwordField ?? ""));
    }

    /// <summary>Host → the viewer connection whose request is open.</summary>
    public async Task SendAuthChallenge(string requesterConnectionId, string nonce)
    {
        string? hostId;
        lock (state)
        {
            hostId = Registered(Context.ConnectionId)?.Id;
            if (hostId == null || state.Pending.GetValueOrDefault((hostId, requesterConnectionId)) == 0) return;
        }
        await Clients.Client(requesterConnectionId).AuthChallenge(hostId, nonce);
    }

    /// <summary>Accept: the host gets SessionLimits and SessionAuthorized, then the viewer ConnectionAccepted, one token.</summary>
    public async Task RespondToConnection(string requesterConnectionId, bool accept)
    {
        Peer? host, viewer;
        string token = RandomNumberGenerator.GetHexString(32, true);
        lock (state)
        {
            host = Registered(Context.ConnectionId);
            viewer = Registered(requesterConnectionId);
            if (host == null) return;
            var key = (host.Id!, requesterConnectionId);
            var open = state.Pending.GetValueOrDefault(key);
            if (open == 0) return;
            if (open == 1) state.Pending.Remove(key); else state.Pending[key] = open - 1;
            if (viewer == null) return;
            if (accept) state.Tokens[(viewer.Id!, host.Id!)] = token;
        }
        if (!accept)
        {
            await Clients.Client(requesterConnectionId).ConnectionRejected(host.Id!, RejectedText);
            return;
        }
        log.LogInformation("Session {Viewer} → {Host} accepted", viewer.Id, host.Id);
        await Clients.Client(host.ConnectionId).SessionLimits(viewer.Id!, "host",
            settings.FreeMaxQuality, settings.FreeMaxFps, FreeTier, settings.FreeMaxMinutes);
        await Clients.Client(host.ConnectionId).SessionAuthorized(Grant(viewer, token));
        await Clients.Client(requesterConnectionId).SessionLimits(host.Id!, "viewer",
            settings.FreeMaxQuality, settings.FreeMaxFps, FreeTier, settings.FreeMaxMinutes);
        await Clients.Client(requesterConnectionId).ConnectionAccepted(Grant(host, token));
    }

    public async Task CancelConnection(string targetId)
    {
        Peer? me, host;
        lock (state)
        {
            me = Registered(Context.ConnectionId);
            host = OnlinePeer(targetId);
            if (me == null || host == null) return;
            state.Pending.Remove((host.Id!, Context.ConnectionId));
        }
        await Clients.Client(host.ConnectionId).ConnectionCancelled(me.Id!, Context.ConnectionId);
    }

    public void UpdatePublicEndpoint(string ip, int port)
    {
        lock (state)
            if (state.Peers.TryGetValue(Context.ConnectionId, out var me)) { me.PublicIp = ip; me.PublicPort = port; }
    }

    public void UpdateLocalEndpoint(string ip)
    {
        lock (state)
            if (state.Peers.TryGetValue(Context.ConnectionId, out var me)) me.LocalIp = ip;
    }

    public void UpdateLocalEndpoints(IReadOnlyList<string> ips)
    {
        lock (state)
            if (state.Peers.TryGetValue(Context.ConnectionId, out var me)) me.LocalIps = string.Join(",", ips);
    }

    /// <summary>Caller (viewer) and target (host) each get the other's public UDP endpoint.</summary>
    public async Task RequestPunch(string targetId)
    {
        Peer? me, host;
        string token;
        lock (state)
        {
            me = Registered(Context.ConnectionId);
            host = OnlinePeer(targetId);
            if (me == null || host == null) return;
            token = state.Tokens.GetValueOrDefault((me.Id!, host.Id!)) ?? RandomNumberGenerator.GetHexString(32, true);
        }
        await Clients.Caller.PunchTo(new PunchInfo(host.Id!, host.PublicIp ?? host.RemoteIp, host.PublicPort, token, false));
        await Clients.Client(host.ConnectionId).PunchTo(new PunchInfo(me.Id!, me.PublicIp ?? me.RemoteIp, me.PublicPort, token, true));
    }

    /// <summary>Both get one allocation on the stand-in relay: the caller as viewer, the target as host.</summary>
    public async Task RequestRelay(string targetId)
    {
        Peer? me, host;
        lock (state)
        {
            me = Registered(Context.ConnectionId);
            host = OnlinePeer(targetId);
        }
        if (me == null || host == null)
        {
            await Clients.Caller.RelayAssigned(new RelayAllocation { Success = false, Error = OfflineText }, false, targetId);
            return;
        }
        var alloc = new RelayAllocation
        {
            Success = true,
            RelayId = 1,
            RelayName = "stand-in relay",
            RelayHost = settings.RelayHost,
            RelayPort = hosted.OfType<RelayServer>().Single().Port,
            Token = RandomNumberGenerator.GetHexString(32, true),
            IsPremium = false,
        };
        await Clients.Caller.RelayAssigned(alloc, false, host.Id!);
        await Clients.Client(host.ConnectionId).RelayAssigned(alloc, true, me.Id!);
    }

    public void ReportRelayFailure(int relayId) => log.LogWarning("Relay {RelayId} reported failed", relayId);

    public void ReportSessionEnded(string peerId, string role, string transport, int seconds)
        => log.LogInformation("Session ended: peer {Peer}, role {Role}, {Transport}, {Seconds} s", peerId, role, transport, seconds);

    public void ReportAbuse(string attackerIp, string kind) => log.LogWarning("Abuse reported: {Ip} ({Kind})", attackerIp, kind);

    // Not a gateway: no signed policy, and no id is a gateway.
    public string GetGatewayPolicy() => "";

    public GatewayClientList GetGatewayClients(string gatewayId) => NotGateway;

    public GatewayClientList QueryGatewayAccess(string gatewayId, int ext, string credential) => NotGateway;

    private static readonly GatewayClientList NotGateway = new(false, false, "", "", []);

    /// <summary>The whole online set, to every connection.</summary>
    private Task SendPeersAsync()
    {
        List<PeerInfo> peers;
        lock (state)
            peers = state.Online.Select(kv => new PeerInfo(kv.Key, state.Peers[kv.Value].DisplayName, true)).ToList();
        return Clients.All.PeersUpdated(peers);
    }

    private static SessionGrant Grant(Peer p, string token)
        => new(p.Id!, p.PublicIp ?? p.RemoteIp, p.ListenPort, token, p.LocalIp ?? "", p.LocalIps);

    private Peer? Registered(string connectionId)
        => state.Peers.TryGetValue(connectionId, out var p) && p.Id != null ? p : null;

    private Peer? OnlinePeer(string id)
        => state.Online.TryGetValue(Norm(id), out var conn) ? Registered(conn) : null;

    /// <summary>Letters and digits only, as the client normalises ids ("123 456-789" → "123456789").</summary>
    private static string Norm(string? id) => new((id ?? "").Where(char.IsLetterOrDigit).ToArray());
}

/// <summary>The stand-in hub's memory; every access holds the lock on this object.</summary>
public sealed class RendezvousState
{
    /// <summary>Every id ever registered since start.</summary>
    public readonly Dictionary<string, Device> Devices = new();
    /// <summary>By SignalR connection id.</summary>
    public readonly Dictionary<string, Peer> Peers = new();
    /// <summary>Registered id → its current connection.</summary>
    public readonly Dictionary<string, string> Online = new();
    /// <summary>Open requests (host id, viewer connection) → how many.</summary>
    public readonly Dictionary<(string HostId, string ViewerConnection), int> Pending = new();
    /// <summary>Session token of the last accepted request of (viewer id, host id).</summary>
    public readonly Dictionary<(string ViewerId, string HostId), string> Tokens = new();
}

public sealed class Device(string secret)
{
    public string Secret { get; } = secret;
    public string DisplayName { get; set; } = "";
}

public sealed class Peer(string connectionId, string remoteIp)
{
    public string ConnectionId { get; } = connectionId;
    /// <summary>The address the hub sees the connection from.</summary>
    public string RemoteIp { get; } = remoteIp;
    /// <summary>Null until registered, and again after another connection took the id.</summary>
    public string? Id { get; set; }
    public string DisplayName { get; set; } = "";
    public int ListenPort { get; set; }
    public string? PublicIp { get; set; }
    public int PublicPort { get; set; }
    public string? LocalIp { get; set; }
    public string LocalIps { get; set; } = "";
}
