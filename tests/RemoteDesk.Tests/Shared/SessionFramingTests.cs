using RemoteDesk.Shared.Session;
using Xunit;

namespace RemoteDesk.Tests.Shared;

public class SessionFramingTests
{
    [Fact]
    public void Frames_round_trip_back_to_back_on_one_stream()
    {
        var ms = new MemoryStream();
        SessionProtocol.Write(ms, SessionMessageType.ChatMessage, ChatPayload.Encode("سلام"));
        // An empty payload still gets a full frame, so the next read stays aligned on the stream.
        SessionProtocol.Write(ms, SessionMessageType.KeepAlive, ReadOnlySpan<byte>.Empty);
        ms.Position = 0;

        var (t1, p1) = SessionProtocol.Read(ms);
        var (t2, p2) = SessionProtocol.Read(ms);

        Assert.Equal(SessionMessageType.ChatMessage, t1);
        Assert.Equal("سلام", ChatPayload.Decode(p1));
        Assert.Equal(SessionMessageType.KeepAlive, t2);
        Assert.Empty(p2);
    }

    [Theory]
    [InlineData(new byte[] { 42, 0, 0 })]                    // header cut short
    [InlineData(new byte[] { 42, 0, 0, 0, 4, 1, 2 })]        // payload cut short
    public void Truncated_frames_throw(byte[] wire) =>
        Assert.Throws<EndOfStreamException>(() => SessionProtocol.Read(new MemoryStream(wire)));

    /// <summary>
    /// These streams hold only a header, so InvalidDataException rather than EndOfStreamException
    /// shows the length is checked before any payload is read.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 42, 0x7F, 0xFF, 0xFF, 0xFF })] // 2 GiB
    [InlineData(new byte[] { 42, 0xFF, 0xFF, 0xFF, 0xFF })] // negative
    public void Oversized_or_negative_lengths_are_refused(byte[] wire) =>
        Assert.Throws<InvalidDataException>(() => SessionProtocol.Read(new MemoryStream(wire)));
}
