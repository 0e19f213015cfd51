using RemoteDesk.Shared.Agent;
using RemoteDesk.Shared.Session;
using Xunit;

namespace RemoteDesk.Tests.Shared;

public class PayloadCodecTests
{
    [Fact]
    public void Hello_carries_settings_credentials_and_quality()
    {
        var hello = new HelloPayload("tok", "HASH", "viewer", "pc", new SessionSettingsPayload(70, 20, 1, FrameCodec.H264))
        { Quality = new QualityStrategy(true, 35, 2, false) };

        var back = HelloPayload.Decode(hello.Encode());

        Assert.Equal(("tok", "HASH", "viewer", "pc"), (back.Token, back.PasswordHash, back.ViewerName, back.MachineName));
        Assert.Equal(new SessionSettingsPayload(70, 20, 1, FrameCodec.H264), back.Settings);
        Assert.Equal(new QualityStrategy(true, 35, 2, false), back.Quality);
    }

    [Fact]
    public void Legacy_hello_with_12_byte_settings_still_decodes()
    {
        // A hand-built hello in the legacy layout: a 12-byte settings block of big-endian ints,
        // then BinaryWriter strings, each prefixed with its 7-bit-encoded length.
        var ms = new MemoryStream();
        var bw = new BinaryWriter(ms);
        var settings = new byte[12];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(settings, 60);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(settings.AsSpan(4), 15);
        bw.Write(settings);
        // A session token is 32 characters, so its length byte is no known codec.
        var token = new string('a', 32);
        // Token, empty password hash, viewer name, machine name.
        bw.Write(token); bw.Write(""); bw.Write("v"); bw.Write("m");

        var back = HelloPayload.Decode(ms.ToArray());

        // Fields absent from the legacy block decode as 0 and Jpeg.
        Assert.Equal(new SessionSettingsPayload(60, 15, 0, FrameCodec.Jpeg), back.Settings);
        Assert.Equal((token, "v", "m"), (back.Token, back.ViewerName, back.MachineName));
        // A legacy hello carries no quality strategy.
        Assert.Null(back.Quality);
    }

    [Fact]
    public void Legacy_hello_with_an_empty_token_still_decodes()
    {
        var ms = new MemoryStream();
        var bw = new BinaryWriter(ms);
        var settings = new byte[12];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(settings, 60);
        bw.Write(settings);
        // The empty token's length byte 0 reads as a known codec (Jpeg).
        bw.Write(""); bw.Write("HASH"); bw.Write("v"); bw.Write("m");

        var back = HelloPayload.Decode(ms.ToArray());

        // The second int was never written, so it reads as 0.
        Assert.Equal(new SessionSettingsPayload(60, 0, 0, FrameCodec.Jpeg), back.Settings);
        Assert.Equal(("", "HASH", "v", "m"), (back.Token, back.PasswordHash, back.ViewerName, back.MachineName));
    }

    [Fact]
    public void Settings_update_keeps_the_stable_quality_flag_apart_from_unset()
    {
        // True, false and unset must each survive an update as distinct values.
        var on = SessionSettingsPayload.Read(new SessionSettingsPayload(50, 10, 0, FrameCodec.Zstd) { StableQuality = true }.EncodeUpdate());
        var off = SessionSettingsPayload.Read(new SessionSettingsPayload(50, 10, 0) { StableQuality = false }.EncodeUpdate());
        var unset = SessionSettingsPayload.Read(new SessionSettingsPayload(50, 10, 0).EncodeUpdate());

        Assert.Equal(FrameCodec.Zstd, on.Codec);
        Assert.True(on.StableQuality);
        Assert.False(off.StableQuality);
        Assert.Null(unset.StableQuality);
        // An 8-byte input throws instead of decoding to defaults.
        Assert.Throws<ArgumentOutOfRangeException>(() => SessionSettingsPayload.Read(new byte[8]));
    }

    [Fact]
    public void Clipboard_offer_stops_at_a_truncated_entry()
    {
        // 1 << 20 is 1 048 576 bytes.
        var wire = ClipboardOfferPayload.Encode(7, new List<(string, long)> { ("a.txt", 3), ("b.bin", 1 << 20) });

        var (id, files) = ClipboardOfferPayload.Decode(wire);
        // Dropping the last four bytes cuts into the second entry; decoding keeps only the
        // complete entries before it.
        var (_, cut) = ClipboardOfferPayload.Decode(wire[..^4]);

        Assert.Equal(7, id);
        Assert.Equal(new List<(string, long)> { ("a.txt", 3), ("b.bin", 1 << 20) }, files);
        Assert.Equal(new List<(string, long)> { ("a.txt", 3) }, cut);
    }

    [Fact]
    public void Frame_payloads_round_trip_and_short_input_decodes_empty()
    {
        var (w, h, key, nal) = H264FramePayload.Decode(H264FramePayload.Encode(1920, 1080, true, new byte[] { 0, 0, 1, 0x65 }));
        Assert.Equal((1920, 1080, true), (w, h, key));
        Assert.Equal(new byte[] { 0, 0, 1, 0x65 }, nal.ToArray());

        var (dw, dh, delta) = ScreenDeltaPayload.Decode(ScreenDeltaPayload.Encode(8, 4, new byte[] { 9 }));
        Assert.Equal((8, 4, 1), (dw, dh, delta.Length));

        // Input too short for a header decodes to zeros instead of throwing.
        Assert.Equal((0, 0, 0), (ScreenFramePayload.Decode(new byte[7]).width, ScreenFramePayload.Decode(new byte[7]).height,
            ScreenFramePayload.Decode(new byte[7]).jpeg.Length));
        Assert.Equal(0, CursorShapePayload.Decode(new byte[15]).width);
    }

    [Fact]
    public void Input_and_text_codecs_round_trip()
    {
        Assert.Equal(new MouseMoveData(0.25f, 0.75f), MouseMoveData.Decode(new MouseMoveData(0.25f, 0.75f).Encode()));
        Assert.Equal(new KeyEventData(0x41, true), KeyEventData.Decode(new KeyEventData(0x41, true).Encode()));
        Assert.Equal("مثال", TextInputData.Decode(new TextInputData("مثال").Encode()).Text);
        // This three-byte input decodes to empty text instead of throwing.
        Assert.Equal("", TextInputData.Decode(new byte[] { 0, 9, 1 }).Text);
        // Text this long is refused by the encoder.
        Assert.Throws<ArgumentException>(() => new TextInputData(new string('x', 70000)).Encode());
    }

    [Fact]
    public void Tunnel_and_service_payloads_round_trip()
    {
        var (id, data) = TunnelDataPayload.Decode(TunnelDataPayload.Encode(5, new byte[] { 1, 2, 3 }));
        Assert.Equal(5, id);
        Assert.Equal(new byte[] { 1, 2, 3 }, data.ToArray());
        Assert.Equal(9, TunnelClosePayload.Decode(TunnelClosePayload.Encode(9)));
        var (tid, host, port) = TunnelOpenPayload.Decode(TunnelOpenPayload.Encode(3, "127.0.0.1", 1433));
        Assert.Equal((3, "127.0.0.1", 1433), (tid, host, port));

        var services = ServiceListPayload.Decode(ServiceListPayload.Encode(new List<RemoteService>
        {
            new() { Kind = "SqlServer", Name = "SQLEXPRESS", Host = "127.0.0.1", Port = 1433, Detail = "ثابت" },
            new() { Kind = "Printer", Name = "HP", Port = 0 },
        }));
        Assert.Equal(2, services.Count);
        Assert.Equal(("SqlServer", "SQLEXPRESS", 1433, "ثابت"), (services[0].Kind, services[0].Name, services[0].Port, services[0].Detail));
        Assert.Equal("HP", services[1].Name);
        // Truncated input throws here, unlike the clipboard offer, which stops at a cut entry.
        Assert.Throws<EndOfStreamException>(() => ServiceListPayload.Decode(new byte[] { 1, 0, 0, 0 }));
    }

    [Fact]
    public void Windows_session_list_and_selection_round_trip()
    {
        var list = new List<WindowsSessionInfo> { new(1, @"DOM\ali", "Console", true, true), new(3, "sara", "RDP-Tcp#0", false, false) };

        Assert.Equal(list, SessionListPayload.Decode(SessionListPayload.Encode(list)));
        Assert.Equal(3, SelectSessionPayload.Decode(SelectSessionPayload.Encode(3)));
    }

    [Fact]
    public void Remote_fs_listing_round_trips_and_truncation_throws()
    {
        var items = new[] { new RemoteFsItem("a", true, 0, 1), new RemoteFsItem("b.txt", false, 12, 2) };
        var (req, path, back) = RemoteDirListingPayload.Decode(RemoteDirListingPayload.Encode(4, @"C:\x", items));

        Assert.Equal((4, @"C:\x"), (req, path));
        Assert.Equal(items, back);
        // A list-dir payload decoded as a rename runs out of bytes.
        Assert.Throws<EndOfStreamException>(() => RemoteRenamePayload.Decode(RemoteListDirPayload.Encode(1, "p")));
    }

    [Fact]
    public void File_transfer_payloads_round_trip()
    {
        Assert.Equal((1, "r.pdf", 99L), FileStartPayload.Decode(FileStartPayload.Encode(1, "r.pdf", 99)));
        var (cid, chunk) = FileChunkPayload.Decode(FileChunkPayload.Encode(1, new byte[] { 5, 6, 7 }, 2));
        Assert.Equal(1, cid);
        // The last argument limits the chunk to its first two bytes.
        Assert.Equal(new byte[] { 5, 6 }, chunk);
        Assert.Equal(1, FileEndPayload.Decode(FileEndPayload.Encode(1)));
    }

    [Fact]
    public void Agent_start_capture_fills_defaults_for_short_packets_and_exit_codes_map_back()
    {
        Assert.Equal((70, 1, 12, 50), AgentPayload.DecodeStartCapture(AgentPayload.EncodeStartCapture(70, 1, 12, 50)));
        // With only the first 8 bytes, the last two fields fall back to 8 and 100.
        Assert.Equal((70, 1, 8, 100), AgentPayload.DecodeStartCapture(AgentPayload.EncodeStartCapture(70, 1, 12, 50)[..8]));
        // Three bytes fall back to defaults for every field.
        Assert.Equal((55, 0, 8, 100), AgentPayload.DecodeStartCapture(new byte[3]));
        // The lookup ignores case, and the mapping back yields the name as "Winlogon".
        Assert.Equal("Winlogon", AgentProtocol.DesktopFromExitCode(AgentProtocol.DesktopExitCode("WINLOGON")));
        // Exit code 0 maps to no desktop.
        Assert.Null(AgentProtocol.DesktopFromExitCode(0));
    }
}
