using System.Collections.Concurrent;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using RemoteDesk.Shared;

namespace RemoteDesk.Client.Services;

/// <summary>
/// Server certificate decisions for every TLS connection (HTTP handlers, WebSockets, relay).
/// A pinned host must present the pinned key, whatever its chain; a strict host needs a fully
/// valid chain; any other host (an unverified gateway candidate, a self-signed server) is
/// accepted, and its key is recorded so that GatewayMode.VerifyAsync can check it against the
/// signed policy before pinning it.
/// </summary>
public static class TlsTrust
{
    private static readonly ConcurrentDictionary<string, byte> _strict = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, string> _pins = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, string> _observed = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Accepts a bare host or a URL.</summary>
    public static void AddStrictHost(string hostOrUrl)
    {
        var host = HostOf(hostOrUrl);
        if (host.Length > 0) _strict[host] = 0;
    }

    /// <summary>keyHash: lowercase hex SHA-256 of the SubjectPublicKeyInfo (GatewayPolicy.KeyHash).</summary>
    public static void Pin(string host, string keyHash) => _pins[HostOf(host)] = keyHash.Trim().ToLowerInvariant();

    public static void Unpin(string host) => _pins.TryRemove(HostOf(host), out _);

    /// <summary>Key hash of the certificate last seen from host, or null.</summary>
    public static string? ObservedKeyHash(string host) => _observed.TryGetValue(HostOf(host), out var h) ? h : null;

    public static bool Validate(string host, X509Certificate? certificate, SslPolicyErrors errors)
    {
        if (certificate == null) return false;
        host = HostOf(host);
        var cert = certificate as X509Certificate2 ?? new X509Certificate2(certificate);
        var hash = GatewayPolicy.ComputeKeyHash(cert);
        _observed[host] = hash;
        if (_pins.TryGetValue(host, out var pin)) return hash == pin;
        if (_strict.ContainsKey(host)) return errors == SslPolicyErrors.None;
        return true;
    }

    /// <summary>RemoteCertificateValidationCallback for SslStream-based connections: the host is
    /// the stream's TargetHostName.</summary>
    public static bool OnRemoteCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
        => Validate((sender as SslStream)?.TargetHostName ?? "", certificate, errors);

    private static string HostOf(string hostOrUrl)
    {
        var s = (hostOrUrl ?? "").Trim();
        if (s.Contains("://") && Uri.TryCreate(s, UriKind.Absolute, out var uri)) s = uri.Host;
        return s.Trim('[', ']');
    }
}
