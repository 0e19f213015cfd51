using RemoteDesk.Client.Session;
using Xunit;

namespace RemoteDesk.Tests.Session;

public class SessionStatsTests
{
    [Fact]
    public async Task Figures_cover_the_window_and_forget_older_frames()
    {
        var stats = new SessionStats(1);
        // Null until the first NoteRtt.
        Assert.Null(stats.RttMs);
        stats.AddFrame(50_000, true);
        for (int i = 0; i < 9; i++) stats.AddFrame(12_500, false);
        stats.NoteRtt(42);

        // 10 frames, 162 500 bytes in a 1 s window: 10 fps, 1300 kbps, one keyframe.
        Assert.Equal((10.0, 1300.0, 1, 42), (stats.Fps, stats.Kbps, stats.Keyframes, stats.RttMs));

        // After 1.1 s the first ten frames fall outside the 1 s window.
        await Task.Delay(1100);
        stats.AddFrame(1000, false);
        // Only the 1000-byte frame remains: 1000 × 8 / 1000 = 8 kbps.
        Assert.Equal((1.0, 8.0, 0), (stats.Fps, stats.Kbps, stats.Keyframes));
    }
}
