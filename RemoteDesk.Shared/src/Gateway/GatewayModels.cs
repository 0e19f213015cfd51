using System.Text.Json;

namespace RemoteDesk.Shared.Gateway;

/// <summary>Describes a viewer's incoming connection request on a gateway.</summary>
public sealed record GatewayIncomingRequest(
    string ViewerId, string ViewerName, string ViewerConnectionId,
    int Ext, string PasswordHash, bool NeedsItApproval,
    string OperatorName, int OperatorId,
    GatewayViewerInfo? Viewer = null);

/// <summary>Identity/access snapshot for a connecting RemoteDesk viewer.</summary>
public sealed record GatewayViewerInfo(
    string ViewerId,
    string ViewerName,
    string AccountName,
    bool IsRegisteredOperator,
    string OperatorName,
    int OperatorId,
    bool ServerGrant);

/// <summary>
/// Result of authorising a Viewer→Host connection on the gateway.
/// </summary>
public sealed record GatewayAccessResult(
    GatewayAccessStatus Status,
    string Message,
    string[]? CredentialKinds,
    GatewayClientInfo[]? Clients);

/// <summary>Online client row returned by the client-list API.</summary>
public sealed record GatewayClientInfo(int Ext, string Name, bool Online, string Group = "");

/// <summary>Result of fetching the client list from the gateway API.</summary>
public sealed record GatewayClientList(
    bool  IsGateway,
    bool  Allowed,
    string Message,
    string GatewayName,
    GatewayClientInfo[] Clients,
    GatewayAccessStatus Status = GatewayAccessStatus.Allowed,
    string[]? CredentialKinds = null);
