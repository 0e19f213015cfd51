using System.Net;
using System.Net.Sockets;
using RemoteDesk.Client.Session;
using RemoteDesk.Shared.Session;
using Xunit;

namespace RemoteDesk.Tests.Session;

public class ReverseMuxTests
{
    /// <summary>Two muxes over a loopback TCP session channel, each fed by a read loop as ViewerSession does.</summary>
    private sealed class Pair : IDisposable
    {
        public readonly ReverseMux A, B;
        private readonly TcpChannel _a, _b;

        public Pair()
        {
            // Port 0 picks a free port. The listener stops once the single connection is accepted.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var client = new TcpClient();
            client.Connect((IPEndPoint)l.LocalEndpoint);
            _b = new TcpChannel(l.AcceptTcpClient());
            l.Stop();
            _a = new TcpChannel(client);
            A = new ReverseMux(_a);
            B = new ReverseMux(_b);
            Pump(_a, A);
            Pump(_b, B);
        }

        /// <summary>
        /// Only ReverseMuxData messages reach the mux. The loop ends silently when Read throws once
        /// the channel is disposed.
        /// </summary>
        private static void Pump(IMessageChannel ch, ReverseMux mux) => Task.Run(() =>
        {
            try
            {
                while (true)
                {
                    var (type, payload) = ch.Read(CancellationToken.None);
                    if (type == SessionMessageType.ReverseMuxData) mux.Deliver(payload);
                }
            }
            catch { }
        });

        /// <summary>
        /// The muxes are disposed before the channels they send on.
        /// </summary>
        public void Dispose() { A.Dispose(); B.Dispose(); _a.Dispose(); _b.Dispose(); }
    }

    /// <summary>
    /// Each call starts its own 5 s timeout.
    /// </summary>
    private static CancellationToken Soon() => new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token;

    /// <summary>The reader (started without a timeout of its own) ends within 5 s, by the stream's end.</summary>
    private static void AssertEnded(Task read)
    {
        // WhenAny returns the read task itself only if it finished before the 5 s delay.
        Assert.Same(read, Task.WhenAny(read, Task.Delay(5000)).Result);
        // ThrowsAny also accepts subclasses such as TaskCanceledException.
        Assert.ThrowsAny<OperationCanceledException>(() => read.GetAwaiter().GetResult());
    }

    [Fact]
    public void Streams_carry_their_own_messages_and_data_before_open_waits_for_the_reader()
    {
        using var p = new Pair();
        // B opens nothing before the data arrives: Deliver makes the inboxes.
        p.A.GetStream(ReverseStream.Screen).Send(SessionMessageType.KeyExchange, new byte[] { 1, 2 });
        p.A.GetStream(ReverseStream.Files).Send(SessionMessageType.RemoteListDir, new byte[] { 3 });
        // Gives the pump time to deliver both messages before B fetches either stream.
        Thread.Sleep(200);

        // Files is read before Screen to show that each stream keeps its own queue, whatever the
        // order of arrival.
        var files = p.B.GetStream(ReverseStream.Files).Read(Soon());
        var screen = p.B.GetStream(ReverseStream.Screen).Read(Soon());
        Assert.Equal(SessionMessageType.RemoteListDir, files.Type);
        Assert.Equal(new byte[] { 3 }, files.Payload);
        Assert.Equal(SessionMessageType.KeyExchange, screen.Type);
        Assert.Equal(new byte[] { 1, 2 }, screen.Payload);

        p.B.GetStream(ReverseStream.Screen).Send(SessionMessageType.Hello, Array.Empty<byte>());
        Assert.Equal(SessionMessageType.Hello, p.A.GetStream(ReverseStream.Screen).Read(Soon()).Type);
    }

    [Fact]
    public void Closing_a_stream_ends_the_peers_reader_and_disposing_the_mux_ends_every_reader()
    {
        using var p = new Pair();
        var oldScreen = p.A.GetStream(ReverseStream.Screen);
        oldScreen.Send(SessionMessageType.Hello, Array.Empty<byte>());
        var peerScreen = p.B.GetStream(ReverseStream.Screen);
        Assert.Equal(SessionMessageType.Hello, peerScreen.Read(Soon()).Type);

        // CancellationToken.None, so only the stream's close can end this read.
        var peerRead = Task.Run(() => peerScreen.Read(CancellationToken.None));
        p.A.CloseStream(ReverseStream.Screen);
        AssertEnded(peerRead);
        // The closed stream object stays closed, so sending on it throws.
        Assert.Throws<IOException>(() => oldScreen.Send(SessionMessageType.Hello, Array.Empty<byte>()));

        // Sharing again opens a fresh stream on both sides.
        p.A.GetStream(ReverseStream.Screen).Send(SessionMessageType.KeyExchange, new byte[] { 9 });
        Assert.Equal(new byte[] { 9 }, p.B.GetStream(ReverseStream.Screen).Read(Soon()).Payload);

        var files = p.B.GetStream(ReverseStream.Files);
        var filesRead = Task.Run(() => files.Read(CancellationToken.None));
        // B's own mux is disposed, not A's, so the end comes from disposal and not from a peer
        // close.
        p.B.Dispose();
        AssertEnded(filesRead);
    }
}
