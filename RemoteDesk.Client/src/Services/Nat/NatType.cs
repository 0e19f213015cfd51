namespace RemoteDesk.Client.Services.Nat;

/// <summary>
/// How this machine's NAT maps the one UDP socket: Cone keeps the same public port for every
/// destination, Symmetric gives each destination its own. Unknown when the test got no answers.
/// </summary>
public enum NatType
{
    Unknown,
    Cone,
    Symmetric,
}
