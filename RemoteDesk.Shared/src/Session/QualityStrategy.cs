using System.Text.Json;

namespace RemoteDesk.Shared.Session;

/// <summary>
/// How image quality is treated for one connection: whether to ramp, the
/// starting scale, the step interval in seconds, and whether congestion
/// handling is on.
/// </summary>
public readonly record struct QualityStrategy(bool Ramp, int StartScale, int StepSeconds, bool Congestion)
{
    /// <summary>
    /// Wire: [Ramp][StartScale][StepSeconds][Congestion], one byte each.
    /// </summary>
    public byte[] Encode() => new byte[]
    {
        (byte)(Ramp ? 1 : 0),
        (byte)Math.Clamp(StartScale, 25, 100),
        (byte)Math.Clamp(StepSeconds, 1, 30),
        (byte)(Congestion ? 1 : 0),
    };

    /// <summary>
    /// Fewer than four bytes fall back to Default; longer spans ignore bytes past the fourth.
    /// </summary>
    public static QualityStrategy Decode(ReadOnlySpan<byte> p) => p.Length >= 4
        ? new QualityStrategy(p[0] != 0,
            Math.Clamp((int)p[1], 25, 100),
            Math.Clamp((int)p[2], 1, 30),
            p[3] != 0)
        : Default;

    /// <summary>
    /// Default's 50 and 4 are within the clamp ranges, so it round-trips through Encode unchanged.
    /// </summary>
    public static readonly QualityStrategy Default = new(false, 50, 4, true);
}

/// <summary>
/// The source of what <see cref="QualityStrategy"/> to negotiate. Normalized
/// as it parses (unknown mode, out-of-range number) so a corrupt or
/// hand-edited settings file can never reach the wire as garbage.
/// </summary>
public sealed class QualityPolicy
{
    public string InternetMode { get; set; } = "full";
    public string LanMode { get; set; } = "full";
    public int StartScale { get; set; } = 50;
    public int StepSeconds { get; set; } = 4;
    public bool Congestion { get; set; } = true;

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Only the exact lowercase "ramp" enables ramping; any other mode string means full.
    /// </summary>
    public QualityStrategy ForConnection(bool lan) =>
        new((lan ? LanMode : InternetMode) == "ramp", StartScale, StepSeconds, Congestion);

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static QualityPolicy Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new QualityPolicy();
        }
        try
        {
            // A literal JSON null deserializes to null and becomes the defaults.
            return Normalize(JsonSerializer.Deserialize<QualityPolicy>(json, Json) ?? new QualityPolicy());
        }
        catch
        {
            return new QualityPolicy();
        }
    }

    /// <summary>
    /// Mutates and returns the same instance.
    /// </summary>
    public static QualityPolicy Normalize(QualityPolicy p)
    {
        p.InternetMode = p.InternetMode == "ramp" ? "ramp" : "full";
        p.LanMode = p.LanMode == "ramp" ? "ramp" : "full";
        // Snaps to one of three scales: 30 to 35, 60 to 50, 80 to 75.
        p.StartScale = p.StartScale <= 35 ? 35 : p.StartScale >= 75 ? 75 : 50;
        // Snaps to one of three intervals: 1 to 2, 5 to 4, 10 to 8.
        p.StepSeconds = p.StepSeconds >= 8 ? 8 : p.StepSeconds <= 2 ? 2 : 4;
        return p;
    }
}
