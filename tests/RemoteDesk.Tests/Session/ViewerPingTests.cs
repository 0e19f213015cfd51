using RemoteDesk.Client.Session;
using RemoteDesk.Shared.Session;
using Xunit;

namespace RemoteDesk.Tests.Session;

/// <summary>
/// Tests in one xUnit collection do not run in parallel.
/// </summary>
[Collection("Sessions")]
public class ViewerPingTests
{
    private sealed class CountingChannel : IMessageChannel
    {
        public int Pings;
        public void Send(SessionMessageType type, ReadOnlySpan<byte> payload) { if (type == SessionMessageType.Ping) Interlocked.Increment(ref Pings); }
        /// <summary>
        /// Throws at once, so any read loop on this channel ends immediately.
        /// </summary>
        public (SessionMessageType Type, byte[] Payload) Read(CancellationToken ct) => throw new OperationCanceledException();
        public void Dispose() { }
    }

    // The pings keep the host's direct link from falling back, so a lost pong must not stop them.
    [Fact]
    public async Task A_ping_left_unanswered_goes_again_after_two_seconds()
    {
        var channel = new CountingChannel();
        using var v = new ViewerSession(channel, new SessionSettingsPayload(60, 10, 0), "viewer", "pc", plain: true);
        v.SendPing();
        // A second ping is withheld while the first is still unanswered.
        v.SendPing();
        Assert.Equal(1, channel.Pings);
        // Just past the two-second retry interval.
        await Task.Delay(2100);
        v.SendPing();
        Assert.Equal(2, channel.Pings);
    }
}
