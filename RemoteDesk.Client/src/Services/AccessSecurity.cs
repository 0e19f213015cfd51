using System.Security.Cryptography;
using RemoteDesk.Client.Models;
using RemoteDesk.Shared;

namespace RemoteDesk.Client.Services;

/// <summary>
/// Host-side access control: the one-time random password, the optional fixed password from
/// <see cref="AccessSettings"/>, single-use challenges and their proofs, and a per-viewer lockout
/// after repeated wrong passwords. Safe from any thread.
/// </summary>
public sealed class AccessSecurity
{
    private const string RandomAlphabet = "abcdefghjkmnpqrstuvwxyz23456789"; // no 0/o, 1/l/i
    private const int RandomLength = 8;
    private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(5);   // time to type a password
    private const int MaxFailures = 5;
    private static readonly TimeSpan FailureWindow = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan LockoutTime = TimeSpan.FromMinutes(10);

    private readonly AccessSettings _settings;   // the UI edits it live
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private readonly Dictionary<string, (string Viewer, DateTimeOffset Expires)> _challenges = new();
    private readonly Dictionary<string, (int Count, DateTimeOffset First, DateTimeOffset BlockedUntil)> _failures = new();
    private string _random = "";

    public AccessSecurity(AccessSettings settings, TimeProvider? time = null)
    {
        _settings = settings;
        _time = time ?? TimeProvider.System;
        RegenerateRandom();
    }

    public bool InteractiveApproval => _settings.InteractiveApproval;

    /// <summary>Set when the hub cannot send challenges: persistent passwords may then come as plain hashes.</summary>
    public bool LegacyAllowedForAll { get; set; }

    public string RandomPassword { get { lock (_gate) return _random; } }

    public string RegenerateRandom()
    {
        var pw = RandomNumberGenerator.GetString(RandomAlphabet, RandomLength);
        lock (_gate) _random = pw;
        return pw;
    }

    public void RotateAfterSession() => RegenerateRandom();

    /// <summary>SHA-256 hex of every password that opens this host now: random, then fixed when enabled.</summary>
    private List<string> ValidHashes()
    {
        var list = new List<string> { PasswordHasher.Hash(RandomPassword) };
        if (_settings.FixedPasswordEnabled && !string.IsNullOrEmpty(_settings.FixedPassword))
            list.Add(PasswordHasher.Hash(_settings.FixedPassword));
        // The machine's unattended password; only the SYSTEM service host can read it.
        if (MachineStore.GetUnattendedPasswordHash() is { Length: > 0 } unattended) list.Add(unattended);
        return list;
    }

    private static bool HashEquals(string a, string b) => PasswordHasher.ProofEquals(a.Trim(), b.Trim());

    public bool IsPasswordValid(string? passwordHash)
        => !string.IsNullOrEmpty(passwordHash) && ValidHashes().Any(h => HashEquals(h, passwordHash));

    /// <summary>
    /// A plain hash can be replayed, so it is accepted for the one-time random password only,
    /// or for any valid password while <see cref="LegacyAllowedForAll"/> is set.
    /// </summary>
    public bool IsLegacyHashAcceptable(string passwordHash)
        => !string.IsNullOrEmpty(passwordHash)
           && (HashEquals(PasswordHasher.Hash(RandomPassword), passwordHash)
               || (LegacyAllowedForAll && IsPasswordValid(passwordHash)));

    /// <summary>A fresh random nonce for this viewer, valid once within <see cref="ChallengeLifetime"/>.</summary>
    public string IssueChallenge(string viewerId)
    {
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            foreach (var k in _challenges.Where(c => c.Value.Expires <= now).Select(c => c.Key).ToList())
                _challenges.Remove(k);
            _challenges[nonce] = (viewerId, now + ChallengeLifetime);
        }
        return nonce;
    }

    /// <summary>True once for a nonce issued to this viewer and not yet expired.</summary>
    public bool ConsumeChallenge(string viewerId, string nonce)
    {
        lock (_gate)
        {
            if (!_challenges.TryGetValue(nonce, out var c) || c.Viewer != viewerId) return false;
            _challenges.Remove(nonce);
            return c.Expires > _time.GetUtcNow();
        }
    }

    /// <summary>Checks a challenge proof against every valid password; out the matching hash.</summary>
    public bool VerifyProof(string nonce, string viewerId, string hostId, string proof, out string? passwordHash)
    {
        passwordHash = ValidHashes().FirstOrDefault(h =>
            PasswordHasher.ProofEquals(PasswordHasher.ComputeProof(h, nonce, viewerId, hostId), proof));
        return passwordHash != null;
    }

    public bool IsBlocked(string viewerId, out string reason)
    {
        reason = "";
        lock (_gate)
        {
            if (!_failures.TryGetValue(viewerId, out var f)) return false;
            var left = f.BlockedUntil - _time.GetUtcNow();
            if (left <= TimeSpan.Zero) return false;
            reason = $"پس از {MaxFailures} رمزِ نادرست، تا {Math.Ceiling(left.TotalMinutes)} دقیقه‌ی دیگر مسدود است.";
            return true;
        }
    }

    public void RegisterSuccess(string viewerId)
    {
        lock (_gate) _failures.Remove(viewerId);
    }

    /// <summary>The <see cref="MaxFailures"/>th wrong password within <see cref="FailureWindow"/> blocks the viewer for <see cref="LockoutTime"/>.</summary>
    public void RegisterFailure(string viewerId)
    {
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            if (!_failures.TryGetValue(viewerId, out var f) || now - f.First > FailureWindow)
                f = (0, now, DateTimeOffset.MinValue);
            f.Count++;
            if (f.Count >= MaxFailures) f = (0, now, now + LockoutTime);
            _failures[viewerId] = f;
        }
    }

    /// <summary>Null when a fixed/unattended password is strong enough, else the reason in Persian.</summary>
    public static string? ValidatePersistentPassword(string password)
    {
        if (password.Length < 8) return "رمز باید دست‌کم ۸ نویسه باشد.";
        if (!password.Any(char.IsLetter) || !password.Any(c => !char.IsLetter(c)))
            return "رمز باید هم حرف و هم رقم یا نماد داشته باشد.";
        return null;
    }
}
