using RemoteDesk.Shared;

namespace RemoteDesk.Client.Session;

/// <summary>
/// یک تصویرِ لحظه‌ایِ سلامتِ لینک سمتِ بیننده، برای نمایش در نوار وضعیت.
/// </summary>
public readonly record struct LinkSnapshot(
    double Fps,
    double Kbps,
    double AvgFrameKB,
    int Keyframes,
    int RttMs,
    double SecondsSinceFrame,
    LinkQuality Quality,
    bool HostLimited,
    int RequestedFps)
{
    /// <summary>یک جملهٔ کوتاه برای نوار وضعیت، بر پایهٔ سطحِ لینک.</summary>
    public string ShortText => Quality switch
    {
        LinkQuality.Unknown => "بدونِ سیگنال",
        _ when RttMs < 0 => $"{Kbps:F0} kbps · {Fps:F1} fps",
        _ => $"{Kbps:F0} kbps · {Fps:F1} fps · {RttMs} ms",
    };
}
