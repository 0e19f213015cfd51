#nullable enable

namespace RemoteDesk.Shared.Relay;

/// <summary>Relä-protokollets konstanter.</summary>
public static class RelayProtocol
{
    public const byte Version = 1;
    /// <summary>
    /// The relay limit is 4 MiB, half of AgentProtocol.MaxPayload, so agent frames near that size
    /// cannot pass a relay in one frame.
    /// </summary>
    public const int MaxFramePayload = 4 * 1024 * 1024;
    /// <summary>
    /// The keepalive interval of 10 s is a third of IdleTimeoutMs, so two keepalives can be lost
    /// before an idle link is dropped.
    /// </summary>
    public const int KeepAliveIntervalMs = 10000;
    public const int IdleTimeoutMs = 30000;
    public const int PairingTimeoutMs = 30000;
}

/// <summary>Ramens typ.</summary>
public enum RelayFrameType : byte
{
    /// <summary>
    /// These byte values are sent in frame headers and must not be renumbered.
    /// </summary>
    Hello = 1,
    Paired = 2,
    Error = 3,
    Data = 4,
    KeepAlive = 5,
    Bye = 6,
}
