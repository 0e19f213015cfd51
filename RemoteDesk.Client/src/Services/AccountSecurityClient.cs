/*
 * Wraps the account-security HTTP endpoints for username and password changes, two-factor setup
 * and removal, recovery codes and login-session revocation. Each public method only picks a verb,
 * a path and an anonymous payload for SendAsync, which adds the bearer token and turns every
 * outcome, including exceptions, into a Result. Unauthorized is true only on a 401, which means
 * the user must log in again.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace RemoteDesk.Client.Services;

/// <summary>کلاینتِ تغییر نام/گذرواژه، ورودِ دومرحله‌ای و نشست‌های ورود.</summary>
public sealed class AccountSecurityClient
{
    public sealed record Result(bool Success, string Message, JsonElement? Data, bool Unauthorized = false);

    private readonly string _baseUrl;
    private readonly string _token;

    public AccountSecurityClient(string serverUrl, string accessToken)
    {
        // Trimming the trailing slash avoids a "//" in the URL, since every path starts with '/'.
        _baseUrl = serverUrl.TrimEnd('/');
        _token = accessToken;
    }

    public Task<Result> GetOverviewAsync() => SendAsync(HttpMethod.Get, "/api/account/security", null);

    public Task<Result> ChangePasswordAsync(string current, string next) =>
        SendAsync(HttpMethod.Post, "/api/account/change-password", new { currentPassword = current, newPassword = next });

    public Task<Result> ChangeUsernameAsync(string newUsername, string password) =>
        SendAsync(HttpMethod.Post, "/api/account/change-username", new { newUsername, password });

    /// <summary>
    /// An empty object still sends a "{}" body; only GetOverviewAsync passes null and sends none.
    /// </summary>
    public Task<Result> BeginTwoFactorAsync() =>
        SendAsync(HttpMethod.Post, "/api/account/2fa/setup", new { });

    public Task<Result> EnableTwoFactorAsync(string code) =>
        SendAsync(HttpMethod.Post, "/api/account/2fa/enable", new { code });

    /// <summary>غیرفعال‌سازیِ ۲FA با گذرواژه و کد فعلی.</summary>
    public Task<Result> DisableTwoFactorAsync(string password, string code) =>
        SendAsync(HttpMethod.Post, "/api/account/2fa/disable", new { password, code });

    public Task<Result> RegenerateRecoveryCodesAsync(string code) =>
        SendAsync(HttpMethod.Post, "/api/account/2fa/recovery-codes", new { code });

    public Task<Result> RevokeSessionAsync(long sessionId) =>
        SendAsync(HttpMethod.Post, "/api/account/sessions/revoke", new { id = sessionId });

    public Task<Result> RevokeOthersAsync() =>
        SendAsync(HttpMethod.Post, "/api/account/sessions/revoke-others", new { });

    private async Task<Result> SendAsync(HttpMethod method, string path, object? payload)
    {
        try
        {
            using var http = HttpFactory.Create(TimeSpan.FromSeconds(20));
            using var req = new HttpRequestMessage(method, _baseUrl + path);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            if (payload is not null) req.Content = JsonContent.Create(payload);
            using var resp = await http.SendAsync(req);
            // This is checked before the body is read, so a 401 always yields the Unauthorized
            // flag.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return new Result(false, "نشستِ شما منقضی شده؛ دوباره وارد حساب شوید.", null, true);

            var body = await resp.Content.ReadAsStringAsync();
            // An empty body, or an HTML one starting with '<', is reported with its status code
            // instead of reaching the JSON parser.
            if (string.IsNullOrWhiteSpace(body) || body.TrimStart().StartsWith('<'))
                return new Result(false, $"پاسخِ نامعتبر از سرور (کد {(int)resp.StatusCode}).", null, false);

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Success needs a JSON true; a non-boolean value makes GetBoolean throw and ends in
            // the generic connection-error result.
            var ok = root.TryGetProperty("success", out var s) && s.GetBoolean();
            var msg = root.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
            // Clone is needed because doc is disposed when the method returns.
            JsonElement? data = root.TryGetProperty("data", out var d) && d.ValueKind != JsonValueKind.Null ? d.Clone() : null;
            return new Result(ok, msg, data);
        }
        catch (Exception ex)
        {
            // Malformed JSON, timeouts and network errors all end here, are logged with the path
            // and get one generic message.
            AppLog.Log("AUTH", $"خطای امنیتِ حساب در {path}: {ex.Message}");
            return new Result(false, "خطا در اتصال به سرور. اتصالِ اینترنت را بررسی کنید.", null);
        }
    }
}
