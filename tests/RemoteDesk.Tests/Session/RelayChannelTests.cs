using System.Text;
using RemoteDesk.Client.Session;
using RemoteDesk.Shared.Relay;
using RemoteDesk.Shared.Session;
using RemoteDesk.Tests.Stubs;
using Xunit;

namespace RemoteDesk.Tests.Session;

/// <summary>RelayChannel pairs through the stand-in relay, started in-process on loopback.</summary>
public class RelayChannelTests : IAsyncLifetime
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);
    private StandIn _stub = null!;

    public async Task InitializeAsync() => _stub = await StandIn.StartAsync("--Stubs:RelayPairingTimeoutMs=3000");

    public async Task DisposeAsync() => await _stub.DisposeAsync();

    [Fact]
    public async Task Pair_carries_messages_both_ways_refuses_oversized_frames_and_ends_on_bye()
    {
        var token = Guid.NewGuid().ToString("N");
        var hostTask = RelayChannel.ConnectAsync(_stub.Alloc(token), true, "host-1");
        using var viewer = await RelayChannel.ConnectAsync(_stub.Alloc(token), false, "viewer-1").WaitAsync(Limit);
        using var host = await hostTask.WaitAsync(Limit);
        using var cts = new CancellationTokenSource(Limit);

        host.Send(SessionMessageType.ChatMessage, "salam"u8);
        var (type, payload) = viewer.Read(cts.Token);
        Assert.Equal(SessionMessageType.ChatMessage, type);
        Assert.Equal("salam", Encoding.UTF8.GetString(payload));

        var big = new byte[300_000];
        Random.Shared.NextBytes(big);
        viewer.Send(SessionMessageType.FileChunk, big);
        (type, payload) = host.Read(cts.Token);
        Assert.Equal(SessionMessageType.FileChunk, type);
        Assert.Equal(big, payload);

        // A message that does not fit one relay frame is refused before it is written.
        Assert.Throws<InvalidDataException>(() => host.Send(SessionMessageType.FileChunk, new byte[RelayProtocol.MaxFramePayload]));
        host.Send(SessionMessageType.KeepAlive, []);
        Assert.Equal(SessionMessageType.KeepAlive, viewer.Read(cts.Token).Type);

        // Closing one side sends Bye: the partner's Read ends.
        host.Dispose();
        Assert.Throws<OperationCanceledException>(() => viewer.Read(cts.Token));
        Assert.False(cts.IsCancellationRequested);
    }

    [Fact]
    public async Task Lone_connection_times_out_and_other_refusals_are_io_errors()
    {
        var token = Guid.NewGuid().ToString("N");
        var first = RelayChannel.ConnectAsync(_stub.Alloc(token), true, "host-2");
        await Task.Delay(300);
        var second = RelayChannel.ConnectAsync(_stub.Alloc(token), true, "host-3");
        // Two hosts with one token: whichever the relay saw second is refused (not a pairing
        // timeout), the other waits alone until the pairing timeout.
        var errors = new[]
        {
            await Record.ExceptionAsync(() => first.WaitAsync(Limit)),
            await Record.ExceptionAsync(() => second.WaitAsync(Limit)),
        };
        Assert.Single(errors, e => e is RelayPairingTimeoutException);
        Assert.Single(errors, e => e is IOException);
    }
}
