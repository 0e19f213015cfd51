using RemoteDesk.Client.Session;
using RemoteDesk.Shared;
using RemoteDesk.Shared.Session;
using RemoteDesk.Tests.Files;
using RemoteDesk.Tests.Stubs;
using Xunit;
using static RemoteDesk.Tests.Session.HostViewerTests;

namespace RemoteDesk.Tests.Session;

/// <summary>
/// The same session over the stand-in relay, started as the main window does it: both ends on a
/// MigratingChannel over RelayChannel, the host checking the viewer's Hello before HostSession.
/// </summary>
[Collection("Sessions")]
public sealed class HostViewerRelayTests : IAsyncLifetime
{
    private StandIn _stub = null!;
    private readonly TempDir _dir = new();

    public async Task InitializeAsync() => _stub = await StandIn.StartAsync();

    public async Task DisposeAsync()
    {
        await _stub.DisposeAsync();
        _dir.Dispose();
    }

    [Fact]
    public async Task Relay_session_is_key_confirmed_carries_chat_and_files_and_ends_on_kick()
    {
        var token = Guid.NewGuid().ToString("N");
        var secret = PasswordHasher.Hash("relay-secret");
        var hostLeg = RelayChannel.ConnectAsync(_stub.Alloc(token), true, "host-7");
        var viewerLeg = await RelayChannel.ConnectAsync(_stub.Alloc(token), false, "viewer-7").WaitAsync(Limit);
        var hostChannel = new MigratingChannel(await hostLeg.WaitAsync(Limit), "رله", true);

        // Host: the Hello first, then the session (StartHostOverChannel).
        var hostStarted = Task.Run(() =>
        {
            var (type, payload) = hostChannel.Read(CancellationToken.None);
            Assert.Equal(SessionMessageType.Hello, type);
            var hello = HelloPayload.Decode(payload);
            Assert.Equal(token, hello.Token);
            var h = new HostSession(hostChannel, "viewer-7", hello.Settings, hello.ViewerName, hello.MachineName, secret, true)
            { StartStrategy = hello.Quality };
            h.Start();
            return h;
        });
        using var viewer = new ViewerSession(new MigratingChannel(viewerLeg, "رله", true),
            new SessionSettingsPayload(50, 10, 0, FrameCodec.H264), "viewer", "viewer-pc", token, "", secret);
        var verified = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var chat = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var file = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var rejected = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        viewer.KeyAuthChanged += s => { if (s == KeyAuthState.Verified) verified.TrySetResult(); };
        viewer.ChatReceived += t => chat.TrySetResult(t);
        viewer.RemoteFileReceived += (_, p) => file.TrySetResult(p);
        viewer.Rejected += r => rejected.TrySetResult(r);
        viewer.Start();

        var host = await hostStarted.WaitAsync(Limit);
        var hostChat = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        host.ChatReceived += t => hostChat.TrySetResult(t);
        await verified.Task.WaitAsync(Limit);

        viewer.SendChat("از راهِ رله");
        host.SendChat("پاسخ از راهِ رله");
        Assert.Equal("از راهِ رله", await hostChat.Task.WaitAsync(Limit));
        Assert.Equal("پاسخ از راهِ رله", await chat.Task.WaitAsync(Limit));

        var hostFile = _dir.Write("host/big.bin", Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray());
        viewer.RequestRemoteGetFile(hostFile, Directory.CreateDirectory(_dir["in"]).FullName);
        Assert.Equal(File.ReadAllBytes(hostFile), File.ReadAllBytes(await file.Task.WaitAsync(Limit)));

        host.Kick("پایان از میزبان");
        Assert.Equal("پایان از میزبان", await rejected.Task.WaitAsync(Limit));
        await Until(() => host.Info.Ended);
    }
}
