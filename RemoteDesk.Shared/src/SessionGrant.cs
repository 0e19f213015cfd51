namespace RemoteDesk.Shared;

/// <summary>
/// Everything a session needs when it is handed over:
/// which device, how to reach it, and the pairing token for that pair.
/// </summary>
public sealed record SessionGrant(
    string PeerId,
    string PeerIp,
    int PeerPort,
    string Token,
    string PeerLocalIp,
    string PeerLocalIps = "");
