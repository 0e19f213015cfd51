#nullable enable
using System.Text.Json.Serialization;

namespace RemoteDesk.Shared.Gateway;

/// <summary>En gateways annons. Alla fält har standardvärden,
/// så att fler fält kan läggas till utan att äldre klienter slutar fungera.</summary>
public sealed record GatewayAnnouncement
{
    /// <summary>"peldenor-gw" för gatewayer; annonser av annat slag är inte giltiga.</summary>
    public string Kind { get; init; } = "";
    /// <summary>Gatewayinstansens ID.</summary>
    public string Instance { get; init; } = "";
    /// <summary>Gatewayens ID.</summary>
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>Gatewayens UDP-port.</summary>
    public int Port { get; init; }
    /// <summary>TCP-port för hubben hos gatewayen.</summary>
    public int HubPort { get; init; } = 8587;
    /// <summary>Hash av relänyckeln, så att operatören kan se om den har samma nyckel.</summary>
    public string KeyHash { get; init; } = "";

    /// <summary>
    /// Excluded from JSON so the derived flag is never sent or read; it is recomputed from Kind, Id
    /// and HubPort on each access.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => Kind == "peldenor-gw" && !string.IsNullOrEmpty(Id) && HubPort > 0;
}

/// <summary>Svaret på en gateways GatewayHello. Fel rapporteras i <see cref="Error"/>
/// i resultatet i stället för som undantag.</summary>
public sealed record GatewayHelloResult(
    bool Ok,
    string? Error,
    string? SignedPolicy,
    string? Name,
    string? CompanyName,
    int MaxClients);

/// <summary>Utfallet av en åtkomstfråga mot gatewayen.</summary>
public enum GatewayAccessStatus
{
    /// <summary>
    /// The numeric values travel between hub, gateway and clients, so existing members must keep
    /// their numbers and new ones take fresh values.
    /// </summary>
    Allowed = 0,
    NeedCredential = 1,
    PendingApproval = 2,
    Denied = 3,
    Locked = 4,
    ApprovalOnConnect = 5,
}

/// <summary>Typer av inloggningsuppgifter mot gatewayen.</summary>
public static class GatewayCredentialKind
{
    /// <summary>
    /// These strings are compared on both sides of the gateway link, so changing one breaks the
    /// match with peers that still send the old text.
    /// </summary>
    public const string Password = "password";
    public const string Totp = "totp";
    public const string TempCode = "code";
}

/// <summary>Hur långt ett beviljat tillträde gäller.</summary>
public enum GatewayGrantScope
{
    /// <summary>
    /// Numeric values are part of the contract; reordering members would change what an already
    /// stored or sent scope means.
    /// </summary>
    ThisSessionOnly = 0,
    OperatorAndClientFor = 1,
    OperatorAllClientsFor = 2,
    OperatorAlways = 3,
}

/// <summary>Vilken väg som prövas först.</summary>
public enum GatewayRoutePriority
{
    /// <summary>
    /// Stored and sent as numbers, so the order of members must not change.
    /// </summary>
    GatewayFirst = 0,
    InternetFirst = 1,
    InternetOnly = 2,
}
