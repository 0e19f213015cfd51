// Stand-in for PeldeNor's HTTP API (not the real service): what it keeps, in memory only.
using System.Security.Cryptography;
using OtpNet;

namespace RemoteDesk.Stubs;

/// <summary>
/// The stand-in API's accounts, sign-in sessions, codes, captchas and support messages, in memory.
/// Handlers lock the store while they use it. Codes a user must type are written to the log (the
/// console); tests read them through <see cref="LastCode"/> and <see cref="CaptchaAnswer"/>.
/// </summary>
public sealed class ApiStore(StubSettings settings, ILogger<ApiStore> log)
{
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan CaptchaLifetime = TimeSpan.FromMinutes(5);

    internal readonly StubSettings Settings = settings;
    internal readonly List<User> Users = new();
    /// <summary>By access token.</summary>
    internal readonly Dictionary<string, Session> Sessions = new();
    internal readonly Dictionary<string, Failures> LoginFailures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Sign-ins waiting for their second factor, by two-factor token.</summary>
    internal readonly Dictionary<string, PendingSignIn> PendingTwoFactor = new();
    internal readonly List<FeedbackItem> Feedback = new();
    private readonly Dictionary<string, (string Code, DateTime Expires)> _codes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Answer, DateTime Expires)> _captchas = new();
    private long _nextSessionId = 1;

    /// <summary>The verification code last sent to a mobile number or e-mail address.</summary>
    public string? LastCode(string target) { lock (this) return _codes.TryGetValue(target, out var c) ? c.Code : null; }

    /// <summary>The answer of a captcha that has not been used yet.</summary>
    public string? CaptchaAnswer(string id) { lock (this) return _captchas.TryGetValue(id, out var c) ? c.Answer : null; }

    /// <summary>A user by username, mobile or e-mail (case-insensitive).</summary>
    internal User? FindUser(string? identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier)) return null;
        var id = identifier.Trim();
        return Users.FirstOrDefault(u => Same(u.Username, id) || Same(u.Mobile, id) || Same(u.Email, id));
    }

    internal static bool Same(string? a, string? b) => a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    internal Session NewSession(User user, string deviceInfo)
    {
        var now = DateTime.UtcNow;
        var s = new Session(_nextSessionId++, RandomToken(), user.Id, deviceInfo, now) { LastUsedAt = now };
        Sessions[s.Token] = s;
        return s;
    }

    /// <summary>The session of the request's Bearer token (its last use is updated), or null.</summary>
    internal Session? SessionOf(HttpContext ctx)
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        if (!Sessions.TryGetValue(auth[7..].Trim(), out var s)) return null;
        s.LastUsedAt = DateTime.UtcNow;
        return s;
    }

    /// <summary>Runs <paramref name="f"/> for the signed-in user under the lock; 401 without a valid token.</summary>
    internal IResult WithUser(HttpContext ctx, Func<User, IResult> f) => WithSession(ctx, (u, _) => f(u));

    internal IResult WithSession(HttpContext ctx, Func<User, Session, IResult> f)
    {
        lock (this)
        {
            var s = SessionOf(ctx);
            var u = s == null ? null : Users.FirstOrDefault(x => x.Id == s.UserId);
            return u == null ? Results.Unauthorized() : f(u, s!);
        }
    }

    /// <summary>A new 6-digit code for a mobile number or e-mail address, "sent" by writing it to the log.</summary>
    internal void SendCode(string target)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        _codes[target] = (code, DateTime.UtcNow + CodeLifetime);
        log.LogInformation("Verification code for {Target}: {Code}", target, code);
    }

    /// <summary>True once for the right, unexpired code.</summary>
    internal bool TakeCode(string target, string? code)
    {
        if (!_codes.TryGetValue(target, out var c) || c.Expires < DateTime.UtcNow || c.Code != code?.Trim()) return false;
        _codes.Remove(target);
        return true;
    }

    internal (string Id, byte[] Png) NewCaptcha()
    {
        var answer = RandomNumberGenerator.GetInt32(0, 100_000).ToString("D5");
        var id = RandomToken();
        _captchas[id] = (answer, DateTime.UtcNow + CaptchaLifetime);
        log.LogInformation("Captcha {Id}: {Answer}", id, answer);
        return (id, CaptchaImage.Render(answer));
    }

    /// <summary>A captcha is good for one answer, right or wrong.</summary>
    internal bool TakeCaptcha(string? id, string? answer)
    {
        if (id == null || !_captchas.Remove(id, out var c)) return false;
        return c.Expires >= DateTime.UtcNow && c.Answer == answer?.Trim();
    }

    internal static string RandomToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>RFC 6238 (HMAC-SHA1, 30 s, 6 digits) with one step of clock drift either way.</summary>
    internal static bool CheckTotp(string secret, string? code) =>
        code != null && new Totp(Base32Encoding.ToBytes(secret)).VerifyTotp(code.Trim(), out _, VerificationWindow.RfcSpecifiedNetworkDelay);

    /// <summary>The current TOTP code or one unused recovery code (which is then spent).</summary>
    internal static bool CheckSecondFactor(User u, string? code)
    {
        if (u.TotpSecret == null || string.IsNullOrWhiteSpace(code)) return false;
        if (CheckTotp(u.TotpSecret, code)) return true;
        return u.RecoveryCodes.Remove(code.Trim().ToLowerInvariant());
    }

    internal static List<string> NewRecoveryCodes(User u)
    {
        const string chars = "abcdefghjkmnpqrstuvwxyz23456789";
        u.RecoveryCodes = Enumerable.Range(0, 10)
            .Select(_ => RandomNumberGenerator.GetString(chars, 5) + "-" + RandomNumberGenerator.GetString(chars, 5))
            .ToList();
        return new List<string>(u.RecoveryCodes);
    }

    internal static void RecordLogin(User u, HttpContext ctx, bool success, string reason)
    {
        u.Logins.Add(new LoginRecord(success, DateTime.UtcNow, ctx.Connection.RemoteIpAddress?.ToString() ?? "", reason));
        if (u.Logins.Count > 20) u.Logins.RemoveAt(0);
    }

    internal void Log(string message, params object?[] args) => log.LogInformation(message, args);
}

internal sealed class User(int id, string username)
{
    public readonly int Id = id;
    public string Username = username;
    public string? Mobile, Email, GoogleId;
    public string FirstName = "", LastName = "";
    public bool Verified;
    private byte[] _salt = [], _hash = [];
    public string? TotpSecret, PendingTotpSecret;
    public List<string> RecoveryCodes = new();
    public readonly List<LoginRecord> Logins = new();
    /// <summary>Linked device ids and their secrets.</summary>
    public readonly Dictionary<string, string> Devices = new();
    public List<SyncGroup> Groups = new();
    public List<SyncContact> Contacts = new();
    public readonly List<SyncActivity> Activity = new();

    /// <summary>PBKDF2-SHA256 with a random salt.</summary>
    public void SetPassword(string password)
    {
        _salt = RandomNumberGenerator.GetBytes(16);
        _hash = Rfc2898DeriveBytes.Pbkdf2(password, _salt, 100_000, HashAlgorithmName.SHA256, 32);
    }

    public bool CheckPassword(string? password) =>
        _hash.Length > 0 && password != null &&
        CryptographicOperations.FixedTimeEquals(_hash, Rfc2898DeriveBytes.Pbkdf2(password, _salt, 100_000, HashAlgorithmName.SHA256, 32));
}

internal sealed record Session(long Id, string Token, int UserId, string DeviceInfo, DateTime CreatedAt)
{
    public DateTime LastUsedAt { get; set; }
}

internal sealed record LoginRecord(bool Success, DateTime CreatedAt, string Ip, string Reason);

internal sealed class Failures
{
    public int Count;
    public DateTime LockedUntil;
}

internal sealed record PendingSignIn(int UserId, string DeviceInfo, DateTime Expires);

internal sealed class FeedbackItem(string code, int kind, string subject, string body, int? userId)
{
    public readonly string Code = code;
    public readonly int Kind = kind;
    public readonly string Subject = subject, Body = body;
    public readonly int? UserId = userId;
    public readonly DateTime CreatedUtc = DateTime.UtcNow;
    public string Name = "", Contact = "", DeviceId = "";
    public readonly List<(string Name, int Bytes)> Files = new();
}
