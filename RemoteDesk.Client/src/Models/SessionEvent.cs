namespace RemoteDesk.Client.Models;

/// <summary>One entry of the session journal EventLogService keeps (reports tab, CSV export).</summary>
public sealed class SessionEvent
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>Local time.</summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
    /// <summary>"AppStart", "SessionStart", "SessionEnd", "FileSent", "ChatReceived", "Screenshot", ...</summary>
    public string EventType { get; set; } = "";
    public string PeerId { get; set; } = "";
    public string PeerName { get; set; } = "";
    /// <summary>"Local", "Incoming" or "Outgoing".</summary>
    public string Direction { get; set; } = "Local";
    public string SessionId { get; set; } = "";
    public string LocalUser { get; set; } = Environment.UserName;
    public string LocalMachine { get; set; } = Environment.MachineName;
    public Dictionary<string, string> Details { get; set; } = new();
    public bool SyncedToServer { get; set; }
}
