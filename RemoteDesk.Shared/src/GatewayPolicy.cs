/*
 * Turns a gateway policy into fixed key=value lines, signs them with ECDsa over SHA-256 and
 * appends a base64 signature line. Verify does the reverse: it normalizes the text, requires the
 * signature to be the last line, and checks it against the preceding lines joined by "\n". It then
 * reads the fields back and rejects the policy if it has expired. Sign and Verify agree only
 * because both rebuild the signed text the same way.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace RemoteDesk.Shared;

/// <summary>
/// Gateway policy: canonical key=value lines followed by an ECDsa signature line.
/// </summary>
public sealed class GatewayPolicy
{
    /// <summary>
    /// Verify looks for the last line starting with this prefix.
    /// </summary>
    public const string SigPrefix = "sig:";

    public string GatewayDeviceId { get; set; } = "";
    public int CompanyId { get; set; }
    public int ItPolicy { get; set; }
    public int Visibility { get; set; }
    public int Force { get; set; }
    public DateTime ExpiresAt { get; set; }
    /// <summary>Lowercase hex SHA-256 of the gateway certificate's public key
    /// (SubjectPublicKeyInfo DER).</summary>
    public string KeyHash { get; set; } = "";

    /// <summary>
    /// The order, key names and formatting of these lines are exactly the signed bytes, so changing
    /// any of them breaks verification of bodies signed earlier. ExpiresAt is read as UTC:
    /// 1970-01-01 00:01:00 gives exp=60. A Local-kind value throws unless the local offset is zero.
    /// </summary>
    private string[] UnsignedLines()
    {
        return new[]
        {
            "gw=" + GatewayDeviceId,
            "company=" + CompanyId,
            "it=" + ItPolicy,
            "vis=" + Visibility,
            "force=" + Force,
            "exp=" + new DateTimeOffset(ExpiresAt, TimeSpan.Zero).ToUnixTimeSeconds(),
            "gwkey=" + (KeyHash ?? "").Trim().ToLowerInvariant(),
        };
    }

    /// <summary>Sign with the given ECDsa key; returns the signed policy body.</summary>
    public string Sign(ECDsa privateKey)
    {
        // No trailing newline is included in the signed text; the newline after the signature line
        // is not signed.
        var unsigned = string.Join("\n", UnsignedLines());
        var sig = privateKey.SignData(Encoding.UTF8.GetBytes(unsigned), HashAlgorithmName.SHA256);
        return unsigned + "\n" + SigPrefix + Convert.ToBase64String(sig) + "\n";
    }

    /// <summary>SHA-256 (lowercase hex) of the cert's SubjectPublicKeyInfo DER.</summary>
    public static string ComputeKeyHash(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        => Convert.ToHexString(SHA256.HashData(cert.PublicKey.ExportSubjectPublicKeyInfo())).ToLowerInvariant();

    /// <summary>
    /// An empty KeyHash never matches. The argument is trimmed and compared ignoring case.
    /// </summary>
    public bool MatchesKey(string? keyHash)
        => !string.IsNullOrEmpty(KeyHash)
           && string.Equals(KeyHash, (keyHash ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Verify ECDsa over everything before the sig: line, then expiry.</summary>
    public static bool Verify(string body, string publicKeySpkiBase64,
                              out GatewayPolicy policy, out string error)
    {
        policy = new GatewayPolicy();
        error = "";
        try
        {
            // Removing the BOM, carriage returns, blank lines and trailing spaces lets a
            // CRLF-edited body still produce the signed text.
            var lines = body.TrimStart('\uFEFF').Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
                            .Select(l => l.TrimEnd()).Where(l => l.Length > 0).ToArray();
            int si = Array.FindLastIndex(lines, l => l.StartsWith(SigPrefix, StringComparison.Ordinal));
            if (si < 0) { error = "سیاستِ گیت‌وی امضا ندارد."; return false; }
            // The signature must be the final line, so unsigned lines cannot be appended after it.
            if (si != lines.Length - 1) { error = "بعد از امضا خطِ اضافه هست (دستکاری)."; return false; }

            var unsigned = string.Join("\n", lines.Take(si));
            var sig = Convert.FromBase64String(lines[si][SigPrefix.Length..]);

            using var ecdsa = ECDsa.Create();
            // Bad base64 or key data throws and is caught below.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiBase64), out _);
            if (!ecdsa.VerifyData(Encoding.UTF8.GetBytes(unsigned), sig, HashAlgorithmName.SHA256))
            { error = "امضای سیاستِ گیت‌وی نامعتبر است."; return false; }

            // For a duplicate key, the later line wins. Lines with no '=' or a leading '=' are
            // skipped.
            var kv = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var l in lines.Take(si))
            {
                int eq = l.IndexOf('=');
                if (eq > 0) kv[l[..eq]] = l[(eq + 1)..];
            }
            policy.GatewayDeviceId = kv.GetValueOrDefault("gw", "");
            // Missing or unparsable numbers become 0. A missing exp gives 1970, so the policy
            // fails as expired.
            policy.CompanyId = int.TryParse(kv.GetValueOrDefault("company"), out var c) ? c : 0;
            policy.ItPolicy = int.TryParse(kv.GetValueOrDefault("it"), out var it) ? it : 0;
            policy.Visibility = int.TryParse(kv.GetValueOrDefault("vis"), out var vi) ? vi : 0;
            policy.Force = int.TryParse(kv.GetValueOrDefault("force"), out var f) ? f : 0;
            long exp = long.TryParse(kv.GetValueOrDefault("exp"), out var e) ? e : 0;
            policy.ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime;
            policy.KeyHash = kv.GetValueOrDefault("gwkey", "").Trim().ToLowerInvariant();

            // The policy is already filled in even when this returns false.
            if (policy.ExpiresAt < DateTime.UtcNow)
            { error = "سیاستِ گیت‌وی منقضی شده — گیت‌وی باید نسخه‌ی تازه بگیرد."; return false; }
            return true;
        }
        catch (Exception ex) { error = "بررسیِ سیاستِ گیت‌وی ممکن نشد: " + ex.Message; return false; }
    }
}
