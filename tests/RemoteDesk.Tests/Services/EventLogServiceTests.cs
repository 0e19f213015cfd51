using RemoteDesk.Client.Services;
using Xunit;

namespace RemoteDesk.Tests.Services;

public class EventLogServiceTests
{
    [Fact]
    public void Log_IsReadBackByTheNextStart()
    {
        var dir = Path.Combine(Path.GetTempPath(), "peldenor-events-" + Guid.NewGuid().ToString("N"));
        try
        {
            new EventLogService(dir).LogSimple("SessionStart", "123", "Ali", "Incoming", "s1",
                new Dictionary<string, string> { ["type"] = "Relay" });

            // The save runs in the background; a later start reads what it wrote.
            List<RemoteDesk.Client.Models.SessionEvent> read = new();
            // A new service on each poll reads from disk, not memory. The poll gives up after 5000
            // ms.
            Assert.True(SpinWait.SpinUntil(() => (read = new EventLogService(dir).GetAll()).Count == 1, 5000));
            var ev = read[0];
            Assert.Equal(("SessionStart", "123", "Ali", "Incoming", "s1"), (ev.EventType, ev.PeerId, ev.PeerName, ev.Direction, ev.SessionId));
            Assert.Equal("Relay", ev.Details["type"]);
            // GetBySession filters by session id, and here exactly one event matches.
            Assert.Single(new EventLogService(dir).GetBySession("s1"));
        }
        finally { try { Directory.Delete(dir, true); } catch { } }
    }
}
