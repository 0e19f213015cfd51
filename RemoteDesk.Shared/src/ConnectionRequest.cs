namespace RemoteDesk.Shared;

/// <summary>Viewer → host request to start a session.</summary>
public sealed record ConnectionRequest(
    string FromId,
    string FromDisplayName,
    string FromConnectionId,
    string PasswordHash);      // hex SHA-256 of password, or "" for consent-only
