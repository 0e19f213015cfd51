#nullable enable

namespace RemoteDesk.Shared.Relay;

/// <summary>A relay the hub assigned to one session. Both peers get the same allocation and
/// present its <see cref="Token"/> to the relay, which pairs the two connections by it.</summary>
public sealed class RelayAllocation
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public int RelayId { get; set; }
    public string RelayName { get; set; } = "";
    public string RelayHost { get; set; } = "";
    public int RelayPort { get; set; }
    /// <summary>Pairing key shared by the host and the viewer of this session.</summary>
    public string Token { get; set; } = "";
    public bool IsPremium { get; set; }
    public bool IsLocalGateway { get; set; }
}
