using RemoteDesk.Client.Models;
using RemoteDesk.Client.Services;
using RemoteDesk.Client.Session;
using RemoteDesk.Shared;
using RemoteDesk.Shared.Relay;
using RemoteDesk.Shared.Session;
using Xunit;

namespace RemoteDesk.Tests.Stubs;

/// <summary>The client's RendezvousClient against the stand-in hub, started in-process on loopback.</summary>
public class HubTests : IAsyncLifetime
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);
    private StandIn _stub = null!;

    public async Task InitializeAsync()
    {
        // CurrentProxy is static and shared by every client, so it is set to Direct before any
        // client reaches the loopback hub.
        HttpFactory.CurrentProxy = new ProxySettings { Mode = NetConnectionMode.Direct };
        _stub = await StandIn.StartAsync();
    }

    public async Task DisposeAsync() => await _stub.DisposeAsync();

    private RendezvousClient NewClient() => new(_stub.Url, new ProxySettings { Mode = NetConnectionMode.Direct });

    /// <summary>
    /// Continuations run asynchronously so an awaiting test never resumes inline on the client
    /// thread that raised the event.
    /// </summary>
    private static TaskCompletionSource<T> Tcs<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    [Fact]
    public async Task Two_clients_meet_get_one_token_then_punch_and_talk_through_the_relay()
    {
        await using var host = NewClient();
        await using var viewer = NewClient();
        var request = Tcs<ConnectionRequest>();
        var authorized = Tcs<SessionGrant>();
        var limits = Tcs<(string Role, string Tier)>();
        var hostPunch = Tcs<PunchInfo>();
        var hostRelay = Tcs<(RelayAllocation, bool, string)>();
        host.IncomingConnectionRequest += r => request.TrySetResult(r);
        host.SessionAuthorized += g => authorized.TrySetResult(g);
        host.SessionLimitsReceived += (_, role, _, _, tier, _) => limits.TrySetResult((role, tier));
        host.PunchRequested += p => hostPunch.TrySetResult(p);
        host.RelayAssigned += (a, asHost, peer) => hostRelay.TrySetResult((a, asHost, peer));
        var accepted = Tcs<SessionGrant>();
        var viewerPunch = Tcs<PunchInfo>();
        var viewerRelay = Tcs<(RelayAllocation, bool, string)>();
        var bothOnline = Tcs<bool>();
        viewer.ConnectionAccepted += g => accepted.TrySetResult(g);
        viewer.PunchRequested += p => viewerPunch.TrySetResult(p);
        viewer.RelayAssigned += (a, asHost, peer) => viewerRelay.TrySetResult((a, asHost, peer));
        // Endpoints are only updated once the viewer's peer list shows both registrations online.
        viewer.PeersUpdated += peers => { if (peers.Count(p => p.IsOnline) == 2) bothOnline.TrySetResult(true); };

        var h = await host.ConnectAndRegisterAsync(null, null, "host-pc", 7000);
        Assert.True(h.Success && h.IsNewId && h.Secret.Length > 0);
        // A new id has nine digits with no leading zero, so the "000000000" lookup below can never
        // match an issued id.
        Assert.Matches("^[1-9][0-9]{8}$", h.Id);
        var v = await viewer.ConnectAndRegisterAsync(null, null, "viewer-pc", 7001);
        await bothOnline.Task.WaitAsync(Limit);
        await host.UpdatePublicEndpointAsync("127.0.0.1", 40001);
        await host.UpdateLocalEndpointsAsync(["127.0.0.2", "127.0.0.3"]);
        await viewer.UpdatePublicEndpointAsync("127.0.0.1", 40002);

        Assert.Equal(new PeerLookupResult(PeerLookupStatus.Online, "host-pc"), await viewer.LookupPeerAsync(h.Id));
        Assert.Equal(PeerLookupStatus.Unknown, (await viewer.LookupPeerAsync("000000000")).Status);

        // Consent-only request: the host challenges; the viewer comes back with a proof and is accepted.
        var challenged = Tcs<(string, string)>();
        viewer.AuthChallengeReceived += (by, n) => challenged.TrySetResult((by, n));
        await viewer.RequestConnectionAsync(h.Id);
        var first = await request.Task.WaitAsync(Limit);
        // A request that asks only for consent arrives with an empty PasswordHash.
        Assert.Equal((v.Id, "viewer-pc", ""), (first.FromId, first.FromDisplayName, first.PasswordHash));
        await host.SendAuthChallengeAsync(first.FromConnectionId, "nonce-1");
        Assert.Equal((h.Id, "nonce-1"), await challenged.Task.WaitAsync(Limit));
        // The first request is refused after the challenge, and the viewer then retries with a
        // proof built on the same nonce.
        await host.RespondToConnectionAsync(first.FromConnectionId, false);

        request = Tcs<ConnectionRequest>();
        // The proof covers the nonce, the viewer id and the host id, and the hub passes it to the
        // host unchanged.
        var proof = PasswordHasher.FormatProof("nonce-1", PasswordHasher.ComputeProof(PasswordHasher.Hash("pw"), "nonce-1", v.Id, h.Id));
        await viewer.RequestConnectionAsync(h.Id, proof);
        var second = await request.Task.WaitAsync(Limit);
        Assert.Equal(proof, second.PasswordHash);
        await host.RespondToConnectionAsync(second.FromConnectionId, true);

        var toViewer = await accepted.Task.WaitAsync(Limit);
        var toHost = await authorized.Task.WaitAsync(Limit);
        // The viewer's grant holds the host's registered port 7000, its local endpoints joined by
        // commas, and the same token the host was given.
        Assert.Equal(new SessionGrant(h.Id, "127.0.0.1", 7000, toHost.Token, "", "127.0.0.2,127.0.0.3"), toViewer);
        Assert.Equal((v.Id, 7001), (toHost.PeerId, toHost.PeerPort));
        Assert.Equal(32, toHost.Token.Length);
        Assert.Equal(("host", "free"), await limits.Task.WaitAsync(Limit));

        await viewer.RequestPunchAsync(h.Id);
        // Each side gets the other's public endpoint and the shared token; the final flag is true
        // only on the host's side.
        Assert.Equal(new PunchInfo(h.Id, "127.0.0.1", 40001, toHost.Token, false), await viewerPunch.Task.WaitAsync(Limit));
        Assert.Equal(new PunchInfo(v.Id, "127.0.0.1", 40002, toHost.Token, true), await hostPunch.Task.WaitAsync(Limit));

        await viewer.RequestRelayAsync(h.Id);
        var (va, vAsHost, vPeer) = await viewerRelay.Task.WaitAsync(Limit);
        var (ha, hAsHost, hPeer) = await hostRelay.Task.WaitAsync(Limit);
        Assert.Equal((false, h.Id, true, v.Id), (vAsHost, vPeer, hAsHost, hPeer));
        Assert.True(va.Success && va.RelayId > 0 && !va.IsPremium && va.Token == ha.Token);
        // The host's connect is started without being awaited, so both sides connect at the same
        // time.
        var hostChannelTask = RelayChannel.ConnectAsync(ha, true, h.Id);
        using var viewerChannel = await RelayChannel.ConnectAsync(va, false, v.Id).WaitAsync(Limit);
        using var hostChannel = await hostChannelTask.WaitAsync(Limit);
        // Read blocks, so the token puts a time limit on it.
        using var cts = new CancellationTokenSource(Limit);
        viewerChannel.Send(SessionMessageType.ChatMessage, "salam"u8);
        var (type, payload) = hostChannel.Read(cts.Token);
        Assert.Equal((SessionMessageType.ChatMessage, "salam"), (type, System.Text.Encoding.UTF8.GetString(payload)));
    }

    [Fact]
    public async Task Refusals_wrong_secret_duplicate_id_rejected_request_and_offline_target()
    {
        await using var host = NewClient();
        await using var viewer = NewClient();
        var request = Tcs<ConnectionRequest>();
        var lost = Tcs<(string, bool)>();
        host.IncomingConnectionRequest += r => request.TrySetResult(r);
        host.RegistrationLost += (reason, duplicate, _) => lost.TrySetResult((reason, duplicate));
        var rejected = Tcs<(string, string)>();
        viewer.ConnectionRejected += (by, reason) => rejected.TrySetResult((by, reason));
        var h = await host.ConnectAndRegisterAsync(null, null, "host-pc", 7000);
        var gone = Tcs<bool>();
        // The signal fires once the host's id is missing from the viewer's peer list.
        viewer.PeersUpdated += peers => { if (peers.All(p => p.Id != h.Id)) gone.TrySetResult(true); };
        await viewer.ConnectAndRegisterAsync(null, null, "viewer-pc", 7001);

        await viewer.RequestConnectionAsync(h.Id);
        await host.RespondToConnectionAsync((await request.Task.WaitAsync(Limit)).FromConnectionId, false);
        // The text MainWindow compares to tell a refusal from other rejections.
        Assert.Equal((h.Id, "درخواست اتصال رد شد (رمز نادرست یا عدم تأیید)."), await rejected.Task.WaitAsync(Limit));

        await using (var other = NewClient())
        {
            // A known id with the wrong secret is refused; with the right secret the same id is
            // taken over, and IsNewId is false.
            Assert.False((await other.ConnectAndRegisterAsync(h.Id, "wrong", "clone", 7002)).Success);
            var again = await other.ConnectAndRegisterAsync(h.Id, h.Secret, "clone", 7002);
            Assert.Equal((true, h.Id, false), (again.Success, again.Id, again.IsNewId));
            // The older connection hears of the duplicate.
            Assert.Equal(("duplicate|127.0.0.1", true), await lost.Task.WaitAsync(Limit));
        }

        // The id's only registered connection is gone: known but offline, and a request is refused.
        await gone.Task.WaitAsync(Limit);
        // An offline id still reports the display name of its most recent registration.
        Assert.Equal(new PeerLookupResult(PeerLookupStatus.KnownButOffline, "clone"), await viewer.LookupPeerAsync(h.Id));
        rejected = Tcs<(string, string)>();
        await viewer.RequestConnectionAsync(h.Id);
        Assert.Equal((h.Id, "مقصد آنلاین نیست."), await rejected.Task.WaitAsync(Limit));
    }
}
