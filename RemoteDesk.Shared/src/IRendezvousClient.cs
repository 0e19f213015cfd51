/*
 * Declares the callbacks the hub invokes on a connected client or gateway. Each method name
 * matches a constant in HubMethods, because calls are dispatched by that string and a renamed
 * member would stop receiving them. The gateway callbacks carry an ext number as their first
 * argument, next to the peer or viewer data.
 */
#nullable enable
using System.Threading.Tasks;
using System.Collections.Generic;

using RemoteDesk.Shared.Relay;
using RemoteDesk.Shared.Gateway;

namespace RemoteDesk.Shared;

/// <summary>Hubens anrop på klienten — metodnamnen matchar serversidan exakt.
/// Se även <see cref="HubMethods"/>.</summary>
public interface IRendezvousClient
{
    Task PeersUpdated(IReadOnlyList<PeerInfo> peers);
    Task IncomingConnectionRequest(ConnectionRequest request);
    Task ConnectionAccepted(SessionGrant grant);
    Task SessionAuthorized(SessionGrant grant);
    Task ConnectionRejected(string byId, string reason);
    Task AuthChallenge(string byId, string nonce);
    Task PunchTo(PunchInfo info);
    /// <summary>
    /// The relay pairs one host and one viewer holding the same token, so asHost picks which role
    /// this end presents in its relay Hello.
    /// </summary>
    Task RelayAssigned(RelayAllocation allocation, bool asHost, string peerId);
    Task SessionLimits(string peerId, string role, int maxQuality, int maxFps, string? tier, int maxMinutes);
    Task ConnectionCancelled(string viewerId, string viewerConnectionId);
    /// <summary>
    /// The configuration arrives as raw JSON text for the receiver to parse.
    /// </summary>
    Task ClientConfig(string json);
    Task RegistrationLost(string reason);

    // Gateway-tunneln (huben → gatewayen):
    Task GatewayIncoming(GatewayIncomingRequest request);
    Task GatewaySessionAuthorized(int ext, SessionGrant grant);
    Task GatewayRelayAssigned(int ext, RelayAllocation allocation, string? viewerId);
    Task GatewayCancelled(int ext, string viewerId, string viewerConnectionId);
    Task GatewaySessionLimits(int ext, string viewerId, int maxQuality, int maxFps, string tier, int maxMinutes);
    Task GatewayAccessQuery(string queryId, int ext, GatewayViewerInfo viewer, string? credential);
    Task GatewayOutboundChallenge(int ext, string targetId, string nonce);
    Task GatewayOutboundAccepted(int ext, SessionGrant grant);
    Task GatewayOutboundRejected(int ext, string targetId, string reason);
    Task GatewayOutboundRelayAssigned(int ext, RelayAllocation allocation, string targetId);
    /// <summary>
    /// The policy arrives as a signed string, the same form as GatewayHelloResult.SignedPolicy.
    /// </summary>
    Task GatewayPolicyChanged(string signedPolicy);
}
