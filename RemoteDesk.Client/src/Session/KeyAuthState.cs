namespace RemoteDesk.Client.Session;

/// <summary>
/// Outcome of the key confirmation in <see cref="SecureChannel"/> (HMAC of the transcript with the
/// session secret).
/// </summary>
public enum KeyAuthState
{
    /// <summary>Not confirmed yet, failed, or the session runs unencrypted.</summary>
    Unverified,
    /// <summary>The peer's MAC matched our secret.</summary>
    Verified,
    /// <summary>The peer sent a MAC but this side has no secret to check it.</summary>
    NotApplicable,
    /// <summary>This side has a secret; the peer confirmed without one.</summary>
    PeerNoSecret,
    /// <summary>Neither side has a secret (manual approval).</summary>
    NoSecret,
}
