#nullable enable

using System.Buffers.Binary;
using System.Text;

namespace RemoteDesk.Shared.Agent;

/// <summary>Meddelandetyperna i agentens protokoll.</summary>
public enum AgentMessageType : byte
{
    /// <summary>Den anslutande processen hälsar på agenten.</summary>
    Hello = 1,

    /// <summary>"Hello" mottaget, agenten är redo.</summary>
    Ready = 2,

    /// <summary>Flytta musen till x/y (0-1, normaliserat mot skärmbilden).</summary>
    MouseMove = 10,

    /// <summary>Musknapp ned/upp — knapp, ned, x, y.</summary>
    MouseButton = 11,

    /// <summary>Musens hjul.</summary>
    MouseWheel = 12,

    /// <summary>Tangent nertryckt/uppsläppt.</summary>
    KeyEvent = 13,

    /// <summary>Skriv in en sträng.</summary>
    TextInput = 14,

    /// <summary>Anger rektangeln som musen mappas mot (se <see cref="AgentPayload.EncodeTarget"/>).</summary>
    SetTarget = 15,

    /// <summary>Skicka Ctrl+Alt+Delete.</summary>
    Sas = 16,

    /// <summary>Börja fånga skärmbilden (se <see cref="AgentPayload.EncodeStartCapture"/>).</summary>
    StartCapture = 30,

    /// <summary>Sluta fånga skärmbilden.</summary>
    StopCapture = 31,

    /// <summary>En skärmbild: [bredd][höjd][jpeg].</summary>
    ScreenFrame = 32,

    /// <summary>Det aktiva skrivbordet har bytts (Default/Winlogon/skärmsläckare).</summary>
    DesktopChanged = 33,

    /// <summary>Muspekarens position: [4 float nx][4 float ny][byte synlig].</summary>
    CursorPos = 34,

    /// <summary>Muspekarens form: [byte kod].</summary>
    CursorShape = 35,

    /// <summary>Kontroll av pipen.</summary>
    Ping = 20,

    /// <summary>Svar på Ping.</summary>
    Pong = 21,
}

/// <summary>Agentens namnpipe-protokoll.</summary>
public static class AgentProtocol
{
    /// <summary>Pipe-namnet i version 1.</summary>
    public const string PipeName = "PeldeNorAgentPipe_v1";

    /// <summary>Den sessions-specifika pipens namn: <c>PeldeNorAgentPipe_v2_s{id}</c>.</summary>
    public static string PipeNameFor(int sessionId) => $"PeldeNorAgentPipe_v2_s{sessionId}";

    /// <summary>
    /// The agent's desktop is reported as a process exit code; these three values must stay
    /// distinct from any other exit codes the agent uses.
    /// </summary>
    public const int DesktopExitDefault = 20;
    public const int DesktopExitWinlogon = 21;
    public const int DesktopExitScreenSaver = 22;

    /// <summary>
    /// Matching is case-insensitive, and any unknown name, including an empty one, maps to
    /// DesktopExitDefault, so "Default" needs no case of its own.
    /// </summary>
    public static int DesktopExitCode(string desktop) => desktop.ToLowerInvariant() switch
    {
        "winlogon" => DesktopExitWinlogon,
        "screen-saver" => DesktopExitScreenSaver,
        _ => DesktopExitDefault,
    };

    /// <summary>
    /// The inverse of DesktopExitCode; any code outside 20–22 yields null, so callers can tell a
    /// desktop change from an ordinary exit.
    /// </summary>
    public static string? DesktopFromExitCode(int code) => code switch
    {
        DesktopExitDefault => "Default",
        DesktopExitWinlogon => "Winlogon",
        DesktopExitScreenSaver => "Screen-saver",
        _ => null,
    };

    /// <summary>Protokollversionen.</summary>
    public const byte Version = 1;

    /// <summary>Största nyttolast som får skickas i en ram.</summary>
    public const int MaxPayload = 8 * 1024 * 1024;
}

/// <summary>Kodning av nyttolasterna i agentens protokoll.</summary>
public static class AgentPayload
{
    // Mus

    /// <summary>[4 byte float x][4 byte float y].</summary>
    public static byte[] EncodeMouseMove(float nx, float ny)
    {
        // All multi-byte fields in this class are big-endian, so both ends agree regardless of the
        // host's byte order.
        var buf = new byte[8];
        BinaryPrimitives.WriteSingleBigEndian(buf, nx);
        BinaryPrimitives.WriteSingleBigEndian(buf.AsSpan(4), ny);

        return buf;
    }

    /// <summary>
    /// A payload shorter than 8 bytes decodes to (0, 0), the top-left corner, instead of throwing;
    /// extra bytes are ignored.
    /// </summary>
    public static (float nx, float ny) DecodeMouseMove(byte[] p) =>
        p.Length < 8 ? (0, 0)
            : (BinaryPrimitives.ReadSingleBigEndian(p),
               BinaryPrimitives.ReadSingleBigEndian(p.AsSpan(4)));


    /// <summary>[byte knapp][byte ned][4 byte float x][4 byte float y].</summary>
    public static byte[] EncodeMouseButton(byte button, bool down, float nx, float ny)
    {
        // The layout is 1 + 1 + 4 + 4 = 10 bytes, with the floats at offsets 2 and 6.
        var buf = new byte[10];
        buf[0] = button;
        buf[1] = (byte)(down ? 1 : 0);
        BinaryPrimitives.WriteSingleBigEndian(buf.AsSpan(2), nx);
        BinaryPrimitives.WriteSingleBigEndian(buf.AsSpan(6), ny);

        return buf;
    }

    /// <summary>
    /// Anything under 10 bytes yields button 0, meaning Left in MouseButtonKind, with down false,
    /// so a truncated packet never presses a button.
    /// </summary>
    public static (byte button, bool down, float nx, float ny) DecodeMouseButton(byte[] p) =>
        p.Length < 10
            ? (0, false, 0, 0)
            : (p[0], p[1] != 0,
               BinaryPrimitives.ReadSingleBigEndian(p.AsSpan(2)),
               BinaryPrimitives.ReadSingleBigEndian(p.AsSpan(6)));


    /// <summary>[4 byte int delta][4 byte float x][4 byte float y].</summary>
    public static byte[] EncodeMouseWheel(int delta, float nx, float ny)
    {
        // The layout is 4 + 4 + 4 = 12 bytes; delta is a signed int, so negative values carry the
        // opposite wheel direction.
        var buf = new byte[12];
        BinaryPrimitives.WriteInt32BigEndian(buf, delta);
        BinaryPrimitives.WriteSingleBigEndian(buf.AsSpan(4), nx);
        BinaryPrimitives.WriteSingleBigEndian(buf.AsSpan(8), ny);

        return buf;
    }

    /// <summary>
    /// Anything under 12 bytes yields a zero delta, which scrolls nothing.
    /// </summary>
    public static (int delta, float nx, float ny) DecodeMouseWheel(byte[] p) =>
        p.Length < 12
            ? (0, 0, 0)
            : (BinaryPrimitives.ReadInt32BigEndian(p),
               BinaryPrimitives.ReadSingleBigEndian(p.AsSpan(4)),
               BinaryPrimitives.ReadSingleBigEndian(p.AsSpan(8)));


    // Tangentbord

    /// <summary>[4 byte int virtualKey][byte ned].</summary>
    public static byte[] EncodeKey(int virtualKey, bool down)
    {
        // The layout is a 4-byte virtual key plus a 1-byte down flag, for 5 bytes in total.
        var buf = new byte[5];
        BinaryPrimitives.WriteInt32BigEndian(buf, virtualKey);
        buf[4] = (byte)(down ? 1 : 0);

        return buf;
    }

    /// <summary>
    /// Anything under 5 bytes yields key 0 released.
    /// </summary>
    public static (int virtualKey, bool down) DecodeKey(byte[] p) =>
        p.Length < 5 ? (0, false) : (BinaryPrimitives.ReadInt32BigEndian(p), p[4] != 0);


    ///<summary>Text: UTF-8.</summary>
    public static byte[] EncodeText(string text) => Encoding.UTF8.GetBytes(text ?? "");

    /// <summary>
    /// Any byte count is accepted; invalid UTF-8 sequences become replacement characters instead of
    /// raising an error.
    /// </summary>
    public static string DecodeText(byte[] p) => Encoding.UTF8.GetString(p);


    // Skärmbilder

    /// <summary>StartCapture: [4 byte int quality][4 byte int monitor][4 byte int fps][4 byte int scale]
    /// (scale i %, 100 = full upplösning). Ett paket utan fps och scale ger 8 respektive 100.</summary>
    public static byte[] EncodeStartCapture(int quality, int monitor, int fps = 8, int scale = 100)
    {
        // This always writes all 16 bytes, even when fps and scale keep their defaults.
        var buf = new byte[16];
        BinaryPrimitives.WriteInt32BigEndian(buf, quality);
        BinaryPrimitives.WriteInt32BigEndian(buf.AsSpan(4), monitor);
        BinaryPrimitives.WriteInt32BigEndian(buf.AsSpan(8), fps);
        BinaryPrimitives.WriteInt32BigEndian(buf.AsSpan(12), scale);

        return buf;
    }

    /// <summary>
    /// Three lengths are accepted: under 8 bytes gives every default, 8 to 15 bytes gives the first
    /// two fields with fps 8 and scale 100, and 16 or more reads all four.
    /// </summary>
    public static (int quality, int monitor, int fps, int scale) DecodeStartCapture(byte[] p)
    {
        // Quality 55 applies only when the packet is too short to carry a quality;
        // EncodeStartCapture itself has no default for it.
        if (p.Length < 8) return (55, 0, 8, 100);

        if (p.Length >= 16)
            return (BinaryPrimitives.ReadInt32BigEndian(p),
                    BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(4)),
                    BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(8)),
                    BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(12)));

        return (BinaryPrimitives.ReadInt32BigEndian(p),
                BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(4)),
                8, 100);
    }


    /// <summary>CursorPos = [4 float nx][4 float ny][byte synlig] (0-1 normaliserat, som i resten av protokollet).</summary>
    public static byte[] EncodeCursorPos(float nx, float ny, bool visible)
    {
        // The visible flag sits at offset 8 after the two floats, for 9 bytes in total.
        var buf = new byte[9];
        BinaryPrimitives.WriteSingleBigEndian(buf, nx);
        BinaryPrimitives.WriteSingleBigEndian(buf.AsSpan(4), ny);
        buf[8] = (byte)(visible ? 1 : 0);

        return buf;
    }

    /// <summary>
    /// Anything under 9 bytes reports the cursor as hidden.
    /// </summary>
    public static (float nx, float ny, bool visible) DecodeCursorPos(byte[] p) =>
        p.Length < 9
            ? (0, 0, false)
            : (BinaryPrimitives.ReadSingleBigEndian(p),
               BinaryPrimitives.ReadSingleBigEndian(p.AsSpan(4)),
               p[8] != 0);


    /// <summary>ScreenFrame = [4 byte int width][4 byte int height][JPEG].</summary>
    public static byte[] EncodeFrame(int width, int height, byte[] jpeg)
    {
        // An 8-byte header comes before the JPEG; for example, a 1000-byte JPEG gives a 1008-byte
        // payload.
        var buf = new byte[8 + jpeg.Length];
        BinaryPrimitives.WriteInt32BigEndian(buf, width);
        BinaryPrimitives.WriteInt32BigEndian(buf.AsSpan(4), height);
        jpeg.CopyTo(buf, 8);

        return buf;
    }

    /// <summary>
    /// The JPEG part is a view over p, not a copy, so p must not be reused while the result is in
    /// use.
    /// </summary>
    public static (int width, int height, ReadOnlyMemory<byte> jpeg) DecodeFrame(byte[] p)
    {
        // Anything under 8 bytes gives a 0x0 frame with an empty image.
        if (p.Length < 8) return (0, 0, ReadOnlyMemory<byte>.Empty);

        // An exactly 8-byte payload gives the stated size with an empty JPEG.
        return (
            BinaryPrimitives.ReadInt32BigEndian(p),
            BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(4)),
            new ReadOnlyMemory<byte>(p, 8, p.Length - 8));
    }


    // Målrektangel

    /// <summary>SetTarget = [4 byte left][4 byte top][4 byte width][4 byte height].</summary>
    public static byte[] EncodeTarget(int left, int top, int width, int height)
    {
        var buf = new byte[16];
        BinaryPrimitives.WriteInt32BigEndian(buf, left);
        BinaryPrimitives.WriteInt32BigEndian(buf.AsSpan(4), top);
        BinaryPrimitives.WriteInt32BigEndian(buf.AsSpan(8), width);
        BinaryPrimitives.WriteInt32BigEndian(buf.AsSpan(12), height);
        return buf;
    }

    /// <summary>
    /// Anything under 16 bytes gives an all-zero rectangle, with zero width and height.
    /// </summary>
    public static (int left, int top, int width, int height) DecodeTarget(byte[] p) =>
        p.Length < 16
            ? (0, 0, 0, 0)
            : (BinaryPrimitives.ReadInt32BigEndian(p),
               BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(4)),
               BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(8)),
               BinaryPrimitives.ReadInt32BigEndian(p.AsSpan(12)));
}
