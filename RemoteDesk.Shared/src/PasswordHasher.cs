using System;
using System.Security.Cryptography;
using System.Text;

namespace RemoteDesk.Shared;

/// <summary>
/// Password hashing and challenge-response proofs.
/// SHA-256(UTF-8(password)) hex is the base key; HMAC-SHA256 binds it to per-session
/// nonce + viewer + host so captures can't be replayed or redirected.
/// </summary>
public static class PasswordHasher
{
    /// <summary>Prefix of a challenge-response proof field.</summary>
    public const string ProofPrefix = "cr2:";
    /// <summary>
    /// A Hello whose PasswordHash equals this marker asks for the challenge/response exchange;
    /// it is never compared as a hash.
    /// </summary>
    public const string DirectChallengeMarker = "cr2?";
    /// <summary>Peer id used for direct requests.</summary>
    public const string DirectId = "direct";

    /// <summary>SHA-256 of the raw password, as uppercase hex.</summary>
    public static string Hash(string password)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    /// <summary>HMAC-SHA256(key = hex(SHA256(pw)) UTF-8 bytes, msg = CR2|nonce|viewer|host), uppercase hex.</summary>
    public static string ComputeProof(string passwordHashHex, string nonce, string viewerId, string hostId)
    {
        var key = Encoding.UTF8.GetBytes(passwordHashHex.Trim().ToUpperInvariant());
        var msg = Encoding.UTF8.GetBytes($"PELDENOR-CR2|{nonce}|{viewerId}|{hostId}");
        return Convert.ToHexString(HMACSHA256.HashData(key, msg));
    }

    public static string FormatProof(string nonce, string proof) => ProofPrefix + nonce + ":" + proof;

    /// <summary>Parse a "cr2:&lt;nonce&gt;:&lt;proof&gt;" field; false if the prefix or shape is off.</summary>
    public static bool TryParseProof(string? field, out string nonce, out string proof)
    {
        nonce = proof = "";
        if (string.IsNullOrEmpty(field) || !field.StartsWith(ProofPrefix, StringComparison.Ordinal)) return false;
        var rest = field[ProofPrefix.Length..];
        int colon = rest.IndexOf(':');
        if (colon <= 0 || colon == rest.Length - 1) return false;
        nonce = rest[..colon];
        proof = rest[(colon + 1)..];
        return true;
    }

    /// <summary>Constant-time compare of two hex proofs (case-insensitive).</summary>
    public static bool ProofEquals(string a, string b)
        => CryptographicOperations.FixedTimeEquals(
               Encoding.ASCII.GetBytes(a.ToUpperInvariant()),
               Encoding.ASCII.GetBytes(b.ToUpperInvariant()));
}
