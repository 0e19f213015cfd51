namespace RemoteDesk.Client.Models;

/// <summary>An address and secret a gateway issued to this machine, keyed by GatewayMode.CredentialKey.</summary>
public sealed class GatewayCredential
{
    public string Address { get; set; } = "";
    /// <summary>The secret as SecretProtector.Protect returned it.</summary>
    public string SecretProtected { get; set; } = "";
    public DateTime LastUsedUtc { get; set; }
}

/// <summary>One session in the connection history.</summary>
public sealed class ConnectionRecord
{
    public string PeerId { get; set; } = "";
    public string? PeerName { get; set; }
    /// <summary>"Outgoing" or "Incoming".</summary>
    public string Direction { get; set; } = "";
    /// <summary>Local time; the close handler finds the record again by it.</summary>
    public DateTime StartedAt { get; set; }
    /// <summary>"LAN", "TCP", "Relay", "P2P" or "Direct".</summary>
    public string ConnectionType { get; set; } = "";
    public int DurationSeconds { get; set; }
}

/// <summary>How the client reaches the internet. The numbers are stored in addressbook.json and
/// in the network-mode combo's tags.</summary>
public enum NetConnectionMode
{
    /// <summary>The system's proxy settings.</summary>
    Auto = 0,
    Direct = 1,
    ManualProxy = 2,
}
