using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RemoteDesk.Client.Session;
using RemoteDesk.Shared.Session;
using Xunit;

namespace RemoteDesk.Tests.Session;

public class SecureChannelTests
{
    /// <summary>
    /// Milliseconds. Socket reads time out at twice this, so a test's own wait fails first.
    /// </summary>
    private const int Wait = 5000;

    /// <summary>Two TcpChannels joined on loopback; reads time out instead of hanging.</summary>
    private static (TcpChannel Host, TcpChannel Viewer) TcpPair()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var viewer = new TcpClient();
            viewer.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            var host = listener.AcceptTcpClient();
            host.ReceiveTimeout = viewer.ReceiveTimeout = Wait * 2;
            return (new TcpChannel(host), new TcpChannel(viewer));
        }
        finally { listener.Stop(); }
    }

    /// <summary>Reads a channel on its own task until it fails or closes.</summary>
    private sealed class Reader
    {
        /// <summary>
        /// Messages are kept in arrival order. CompleteAdding in the finally block makes TryTake
        /// stop waiting once the channel has ended.
        /// </summary>
        public readonly BlockingCollection<(SessionMessageType Type, byte[] Payload)> Got = new();
        public readonly Task Done;

        public Reader(IMessageChannel ch) => Done = Task.Run(() =>
        {
            // Any exception ends the loop; a failed read counts as the channel closing.
            try { while (true) Got.Add(ch.Read(CancellationToken.None)); }
            catch { }
            finally { Got.CompleteAdding(); }
        });

        public (SessionMessageType Type, string Text) Next()
        {
            Assert.True(Got.TryTake(out var m, Wait), "nothing arrived in time");
            return (m.Type, Encoding.UTF8.GetString(m.Payload));
        }
    }

    /// <summary>Flips the last byte of the next OutOfBand frame once armed.</summary>
    private sealed class Tamper(IMessageChannel inner) : IMessageChannel
    {
        /// <summary>
        /// Set on the test thread and read on the reader task.
        /// </summary>
        public volatile bool Armed;
        public void Send(SessionMessageType type, ReadOnlySpan<byte> payload) => inner.Send(type, payload);
        public (SessionMessageType Type, byte[] Payload) Read(CancellationToken ct)
        {
            // The flip happens after the inner read, so the SecureChannel above receives the
            // altered frame.
            var m = inner.Read(ct);
            // Disarming corrupts only one frame, so later frames arrive intact.
            if (Armed && m.Type == SessionMessageType.OutOfBand) { Armed = false; m.Payload[^1] ^= 1; }
            return m;
        }
        public void Dispose() => inner.Dispose();
    }

    /// <summary>
    /// Polls every 10 ms for up to Wait ms. The check after the loop lets a condition met right at
    /// the deadline still pass.
    /// </summary>
    private static void Until(Func<bool> cond)
    {
        var end = Environment.TickCount64 + Wait;
        while (!cond() && Environment.TickCount64 < end) Thread.Sleep(10);
        Assert.True(cond(), "condition not met in time");
    }

    private static byte[] B(string s) => Encoding.UTF8.GetBytes(s);

    /// <summary>
    /// Rows: both sides with secrets, neither with one, and only the host with one.
    /// </summary>
    [Theory]
    [InlineData("K7-PASS", " k7-pass ", true, KeyAuthState.Verified, KeyAuthState.Verified)]   // case and spaces ignored
    [InlineData(null, null, false, KeyAuthState.NoSecret, KeyAuthState.NoSecret)]
    [InlineData("K7-PASS", null, false, KeyAuthState.PeerNoSecret, KeyAuthState.NotApplicable)]
    public void Handshake_encrypts_both_ways_and_reports_key_confirmation(
        string? hostSecret, string? viewerSecret, bool hostRequiresAuth, KeyAuthState hostState, KeyAuthState viewerState)
    {
        var (h, v) = TcpPair();
        using var host = new SecureChannel(h, true, hostSecret, hostRequiresAuth);
        using var viewer = new SecureChannel(v, false, viewerSecret);
        var hr = new Reader(host);
        var vr = new Reader(viewer);

        host.BeginHandshake();
        host.Send(SessionMessageType.ChatMessage, B("to viewer"));   // queued until keys (and confirmation)
        // The viewer sends only after its own keys exist.
        Until(() => viewer.IsEncrypted);
        viewer.Send(SessionMessageType.ChatMessage, B("to host"));

        Assert.Equal((SessionMessageType.ChatMessage, "to viewer"), vr.Next());
        Assert.Equal((SessionMessageType.ChatMessage, "to host"), hr.Next());
        Until(() => host.AuthState == hostState && viewer.AuthState == viewerState);
        Assert.True(host.IsEncrypted);
        // Only the Verified state counts as authenticated.
        Assert.Equal(hostState == KeyAuthState.Verified, host.IsAuthenticated);
        // Three digits, a space and three digits, identical on both ends.
        Assert.Matches(@"^\d{3} \d{3}$", host.SecurityCode);
        Assert.Equal(host.SecurityCode, viewer.SecurityCode);
    }

    [Fact]
    public void A_throwing_security_handler_does_not_undo_the_key_exchange()
    {
        var (h, v) = TcpPair();
        using var host = new SecureChannel(h, true);
        using var viewer = new SecureChannel(v, false);
        viewer.SecurityChanged += _ => throw new InvalidOperationException("subscriber");
        var vr = new Reader(viewer);
        // The host needs a reader too, so the viewer's side of the handshake is taken in.
        _ = new Reader(host);

        host.BeginHandshake();
        host.Send(SessionMessageType.ChatMessage, B("after keys"));

        Assert.Equal((SessionMessageType.ChatMessage, "after keys"), vr.Next());
        Assert.True(viewer.IsEncrypted);
    }

    [Fact]
    public async Task Mismatched_secrets_end_the_session_before_any_message()
    {
        var (h, v) = TcpPair();
        using var host = new SecureChannel(h, true, "K7-PASS", requireAuth: true);
        using var viewer = new SecureChannel(v, false, "WRONG");
        var hr = new Reader(host);
        var vr = new Reader(viewer);

        host.BeginHandshake();
        host.Send(SessionMessageType.ChatMessage, B("secret"));

        // Both readers must end within three times Wait; otherwise WaitAsync throws
        // TimeoutException.
        await Task.WhenAll(hr.Done, vr.Done).WaitAsync(TimeSpan.FromMilliseconds(Wait * 3));
        Assert.Empty(hr.Got);
        Assert.Empty(vr.Got);
        Assert.False(host.IsAuthenticated || viewer.IsAuthenticated);
        Assert.Equal(KeyAuthState.Unverified, host.AuthState);
        Assert.Equal(KeyAuthState.Unverified, viewer.AuthState);
    }

    [Fact]
    public void Once_encrypted_tampered_frames_and_raw_messages_are_dropped_but_upgrade_messages_pass()
    {
        var (h, v) = TcpPair();
        // Tamper sits between the viewer's SecureChannel and TCP, so it sees frames exactly as
        // they arrive.
        var tamper = new Tamper(v);
        using var host = new SecureChannel(h, true);
        using var viewer = new SecureChannel(tamper, false);
        var vr = new Reader(viewer);
        _ = new Reader(host);
        host.BeginHandshake();
        // By now the handshake frames are past, so arming affects the chat frame and not the key
        // exchange.
        Until(() => viewer.AuthState == KeyAuthState.NoSecret);   // the host's key confirmation was read

        tamper.Armed = true;
        host.Send(SessionMessageType.ChatMessage, B("tampered"));
        h.Send(SessionMessageType.ChatMessage, B("raw injection"));       // below the encryption
        h.Send(SessionMessageType.UpgradeOffer, B("offer"));              // as RegisterUpgradeWatch sends it
        host.Send(SessionMessageType.ChatMessage, B("intact"));

        // The tampered frame and the raw chat never surface; the next two messages are the offer
        // and then the intact chat.
        Assert.Equal((SessionMessageType.UpgradeOffer, "offer"), vr.Next());
        Assert.Equal((SessionMessageType.ChatMessage, "intact"), vr.Next());
        // Proves the tamper actually fired.
        Assert.False(tamper.Armed);
    }

    [Fact]
    public void Viewer_speaks_hello_and_challenge_raw_before_the_host_starts_encryption()
    {
        // The host side is raw at first, as SessionListener reads it before any HostSession exists.
        var (h, v) = TcpPair();
        using var viewer = new SecureChannel(v, false);
        var vr = new Reader(viewer);

        viewer.Send(SessionMessageType.Hello, B("hello"));
        Assert.Equal(SessionMessageType.Hello, h.Read(default).Type);
        h.Send(SessionMessageType.Challenge, B("nonce"));
        Assert.Equal((SessionMessageType.Challenge, "nonce"), vr.Next());
        viewer.Send(SessionMessageType.ChallengeResponse, B("proof"));
        Assert.Equal(SessionMessageType.ChallengeResponse, h.Read(default).Type);
        viewer.Send(SessionMessageType.ChatMessage, B("after keys"));   // queued until encryption

        // The host side is wrapped only after the raw exchange, on the same TCP channel.
        using var host = new SecureChannel(h, true);
        var hr = new Reader(host);
        host.BeginHandshake();
        Assert.Equal((SessionMessageType.ChatMessage, "after keys"), hr.Next());
        Assert.True(viewer.IsEncrypted);
    }

    [Fact]
    public async Task Viewer_takes_a_raw_rejection_without_asking_to_downgrade()
    {
        var (h, v) = TcpPair();
        // No SecureChannel owns h here, so it is disposed directly.
        using var _ = h;
        using var viewer = new SecureChannel(v, false);
        var vr = new Reader(viewer);

        h.Send(SessionMessageType.EndSession, B("rejected"));
        h.Send(SessionMessageType.ChatMessage, B("raw data"));   // not allowed raw: refused, session ends

        Assert.Equal((SessionMessageType.EndSession, "rejected"), vr.Next());
        // The reader ends after the refused raw message, and nothing else was delivered.
        await vr.Done.WaitAsync(TimeSpan.FromMilliseconds(Wait));
        Assert.Empty(vr.Got);
    }
}
