#nullable enable

namespace RemoteDesk.Shared.Session;

/// <summary>Hur en bild komprimeras.</summary>
public enum FrameCodec : byte
{
    /// <summary>Fristående JPEG — varje ram är komplett för sig.</summary>
    Jpeg = 0,
    /// <summary>
    /// Each value is sent as a byte on the wire, so existing numbers must stay fixed.
    /// </summary>
    H264 = 1,
    JpegDelta = 2,
    /// <summary>Full frames plus deltas; full frames travel Deflate-packed.</summary>
    Compound = 3,
    /// <summary>Full frames and deltas packed with Zstandard.</summary>
    Zstd = 4,
    /// <summary>Raw pixels packed with Deflate.</summary>
    Deflate = 5,
}

/// <summary>Musknapp.</summary>
public enum MouseButtonKind : byte
{
    /// <summary>
    /// The value is sent as the button byte in EncodeMouseButton; 0 (Left) is also what a truncated
    /// packet decodes to.
    /// </summary>
    Left = 0,
    Right = 1,
    Middle = 2,
}
