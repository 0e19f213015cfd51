using System.Net;

namespace RemoteDesk.Client.Services.Nat;

/// <summary>The public endpoint a STUN server saw for the socket that asked.</summary>
public sealed record StunResult(IPEndPoint PublicEndPoint);
