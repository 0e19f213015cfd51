namespace RemoteDesk.Shared;

/// <summary>Device entry in a peer list.</summary>
public sealed record PeerInfo(
    string Id,
    string DisplayName,
    bool IsOnline);

/// <summary>Peer endpoint and session token for hole punching.</summary>
public sealed record PunchInfo(
    string PeerId,
    string PeerIp,
    int    PeerPort,
    string SessionToken,
    bool   AsHost);

/// <summary>Result of a register attempt.</summary>
public sealed record RegisterResult(
    bool    Success,
    string  Id,
    string? Error,
    bool    IsNewId = false,
    string  Secret = "");

/// <summary>What the hub knows of an id before a connection is requested.</summary>
public enum PeerLookupStatus
{
    /// <summary>The numbers travel on the wire.</summary>
    Unknown = 0,
    Online = 1,
    KnownButOffline = 2,
}

/// <summary>Answer to LookupPeer.</summary>
public sealed record PeerLookupResult(
    PeerLookupStatus Status,
    string? DisplayName);
