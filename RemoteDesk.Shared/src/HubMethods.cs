#nullable enable

namespace RemoteDesk.Shared;

/// <summary>Namnen på metoderna som RemoteDesk-hubben exponerar och anropar.
/// Konstanterna måste matcha serversidans metodnamn; byts ett namn måste alla klienter
/// och gatewayer uppdateras samtidigt.</summary>
public static class HubMethods
{
    /// <summary>
    /// Client to hub calls; the values are the method names on the wire and must match the server
    /// side exactly.
    /// </summary>
    public const string Register = "Register";
    public const string LookupPeer = "LookupPeer";
    public const string RequestConnection = "RequestConnection";
    public const string RespondToConnection = "RespondToConnection";
    public const string UpdatePublicEndpoint = "UpdatePublicEndpoint";
    public const string UpdateLocalEndpoint = "UpdateLocalEndpoint";
    public const string UpdateLocalEndpoints = "UpdateLocalEndpoints";
    public const string RequestPunch = "RequestPunch";
    public const string RequestRelay = "RequestRelay";
    public const string ReportRelayFailure = "ReportRelayFailure";
    public const string SendAuthChallenge = "SendAuthChallenge";
    public const string ReportSessionEnded = "ReportSessionEnded";
    public const string ReportAbuse = "ReportAbuse";
    public const string CancelConnection = "CancelConnection";
    public const string ConnectionCancelled = "ConnectionCancelled";
    public const string GetClientConfig = "GetClientConfig";
    public const string RegistrationLost = "RegistrationLost";

    // HUB → KLIENTER (klientmetoder)
    /// <summary>
    /// Hub to client callbacks; each one must match a member name in IRendezvousClient.
    /// </summary>
    public const string ClientConfig = "ClientConfig";
    public const string PeersUpdated = "PeersUpdated";
    public const string IncomingConnectionRequest = "IncomingConnectionRequest";
    public const string ConnectionAccepted = "ConnectionAccepted";
    public const string SessionAuthorized = "SessionAuthorized";
    public const string ConnectionRejected = "ConnectionRejected";
    public const string PunchTo = "PunchTo";
    public const string RelayAssigned = "RelayAssigned";
    public const string SessionLimits = "SessionLimits";
    public const string AuthChallenge = "AuthChallenge";

    // GATEWAY → HUB
    /// <summary>
    /// Sent by a gateway to the hub; a renamed value only takes effect once the hub and every
    /// gateway are updated together.
    /// </summary>
    public const string GatewayHello = "GatewayHello";
    public const string GatewayReportClients = "GatewayReportClients";
    public const string GatewayAuthChallenge = "GatewayAuthChallenge";
    public const string GatewayRespond = "GatewayRespond";
    public const string GatewayItDecision = "GatewayItDecision";
    public const string GatewaySessionEnded = "GatewaySessionEnded";
    public const string GetGatewayClients = "GetGatewayClients";

    /// <summary>
    /// Outbound and access calls from the gateway; GatewayAccessAnswer answers a GatewayAccessQuery
    /// for the same query ID.
    /// </summary>
    public const string GatewayOutboundRequest = "GatewayOutboundRequest";
    public const string GatewayOutboundRelay = "GatewayOutboundRelay";
    public const string GatewayOutboundCancel = "GatewayOutboundCancel";
    public const string QueryGatewayAccess = "QueryGatewayAccess";
    public const string GatewayAccessAnswer = "GatewayAccessAnswer";

    // HUB → GATEWAY
    /// <summary>
    /// Hub to gateway callbacks; each one matches a member of IRendezvousClient with the same name.
    /// </summary>
    public const string GatewayIncoming = "GatewayIncoming";
    public const string GatewaySessionAuthorized = "GatewaySessionAuthorized";
    public const string GatewayRelayAssigned = "GatewayRelayAssigned";
    public const string GatewayCancelled = "GatewayCancelled";
    public const string GatewaySessionLimits = "GatewaySessionLimits";
    public const string GatewayPolicyChanged = "GatewayPolicyChanged";
    public const string GatewayAccessQuery = "GatewayAccessQuery";
    public const string GatewayOutboundChallenge = "GatewayOutboundChallenge";
    public const string GatewayOutboundAccepted = "GatewayOutboundAccepted";
    public const string GatewayOutboundRejected = "GatewayOutboundRejected";
    public const string GatewayOutboundRelayAssigned = "GatewayOutboundRelayAssigned";
    public const string GetGatewayPolicy = "GetGatewayPolicy";

}
