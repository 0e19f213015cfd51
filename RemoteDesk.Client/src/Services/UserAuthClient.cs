/*
 * Sends account requests to the server, such as register, login, second-factor login, code sending
 * and checking, Google sign-in, device linking, logout and captcha fetching. Each call creates its
 * own HTTP client with its own timeout, so no headers or state carry over between calls. Most
 * methods build an anonymous payload and pass it to PostAsync, which turns network errors,
 * timeouts, empty bodies, HTML pages and bad JSON into a failed AuthResponse. The captcha,
 * device-link and logout calls handle their own requests: on any error they log it and return null
 * or false.
 */
using System.Net.Http;
using System.Text;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace RemoteDesk.Client.Services;

public sealed class UserAuthClient
{
    private readonly string _baseUrl;

    public UserAuthClient(string serverUrl)
    {
        _baseUrl = serverUrl.TrimEnd('/');
    }

    public async Task<AuthResponse> RegisterAsync(string username, string? mobile, string? email, string password, string? firstName = null, string? lastName = null)
    {
        // The anonymous object's member names become the JSON field names, so renaming a parameter
        // changes what the server receives. deviceName is always the local machine name.
        var payload = new
        {
            username,
            mobile,
            email,
            password,
            firstName,
            lastName,
            deviceName = Environment.MachineName
        };
        return await PostAsync("/api/auth/register", payload);
    }

    public async Task<AuthResponse> LoginAsync(string identifier, string password, string? captchaId = null, string? captchaAnswer = null)
    {
        // captchaId and captchaAnswer stay null until the server has set CaptchaRequired on an
        // earlier response.
        var payload = new { identifier, password, captchaId, captchaAnswer };
        return await PostAsync("/api/auth/login", payload);
    }

    /// <summary>فکتور دوم ورود: نشانهٔ دومرحله‌ای و کد را می‌فرستد.</summary>
    public async Task<AuthResponse> LoginTwoFactorAsync(string twoFactorToken, string code)
    {
        var payload = new { twoFactorToken, code };
        return await PostAsync("/api/auth/login-2fa", payload);
    }

    /// <summary>دریافت چالش کپچا؛ (id, pngBytes) یا null.</summary>
    public async Task<(string CaptchaId, byte[] Png)?> GetCaptchaAsync()
    {
        try
        {
            using var http = HttpFactory.Create(TimeSpan.FromSeconds(15));
            // GetStringAsync throws on a non-success status, and the catch below turns that into
            // null.
            using var json = JsonDocument.Parse(await http.GetStringAsync($"{_baseUrl}/api/auth/captcha"));
            // A missing "id" or "image" property throws and also ends in null. A JSON null image
            // becomes "", which decodes to an empty byte array.
            var id = json.RootElement.GetProperty("id").GetString() ?? "";
            var png = Convert.FromBase64String(json.RootElement.GetProperty("image").GetString() ?? "");
            return (id, png);
        }
        catch (Exception ex)
        {
            AppLog.Log("AUTH", "دریافتِ کپچا ناموفق: " + ex.Message);
            return null;
        }
    }

    public async Task<AuthResponse> SendCodeAsync(string target, string kind)
    {
        var payload = new { target, kind };
        return await PostAsync("/api/auth/send-code", payload);
    }

    public async Task<AuthResponse> VerifyCodeAsync(string target, string kind, string code)
    {
        var payload = new { target, kind, code };
        return await PostAsync("/api/auth/verify-code", payload);
    }

    public async Task<AuthResponse> GoogleSignInAsync(string googleId, string email, string name)
    {
        var payload = new { googleId, email, name };
        return await PostAsync("/api/auth/google", payload);
    }

    public async Task<bool> LinkDeviceAsync(string accessToken, string deviceId, string secret, bool link)
    {
        // Blank inputs are rejected before any request is sent.
        if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(secret))
            return false;
        try
        {
            using var http = HttpFactory.Create(TimeSpan.FromSeconds(15));
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            var url = $"{_baseUrl}{(link ? "/api/account/link-device" : "/api/account/unlink-device")}";
            var resp = await http.PostAsJsonAsync(url, new { deviceId, secret });
            // Only the status code matters here, and the response body is ignored.
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            AppLog.Log("AUTH", "اتصالِ شناسه به حساب ناموفق: " + ex.Message);
            return false;
        }
    }

    public async Task<bool> LogoutAsync(string accessToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken)) return false;
        
        try
        {
            using var http = HttpFactory.Create(TimeSpan.FromSeconds(10));
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            
            var url = $"{_baseUrl}/api/auth/logout";
            // The logout request has an empty body with a JSON content type, and only the bearer
            // header identifies the session.
            using var content = new StringContent("", Encoding.UTF8, "application/json");
            var resp = await http.PostAsync(url, content);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            AppLog.Log("AUTH", "خطا در خروج: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// All exceptions are caught here, so every caller gets an AuthResponse back and never an
    /// exception.
    /// </summary>
    private async Task<AuthResponse> PostAsync(string path, object payload)
    {
        string raw = "";
        HttpResponseMessage resp;
        try
        {
            using var http = HttpFactory.Create(TimeSpan.FromSeconds(20));
            resp = await http.PostAsJsonAsync($"{_baseUrl}{path}", payload);
            raw = await resp.Content.ReadAsStringAsync();
        }
        catch (HttpRequestException ex)
        {
            AppLog.Log("AUTH", $"خطای شبکه در {path}: {ex.Message}");
            return AuthResponse.Fail("خطا در اتصال به سرور. اتصالِ اینترنت را بررسی کنید.");
        }
        catch (TaskCanceledException)
        {
            return AuthResponse.Fail("زمانِ اتصال به سرور تمام شد. دوباره تلاش کنید.");
        }
        catch (Exception ex)
        {
            AppLog.Log("AUTH", $"خطای غیرمنتظره در {path}: {ex.Message}");
            return AuthResponse.Fail("خطای غیرمنتظره در اتصال: " + ex.Message);
        }

        // resp is set only when the try block completes, because every catch above returns.
        int status = (int)resp.StatusCode;

        // پاسخ خالی یا ناقص (معمولاً خطای 500 یا Proxy در حال قطع ارتباط)
        if (string.IsNullOrWhiteSpace(raw))
        {
            AppLog.Log("AUTH", $"پاسخ خالی از {path} (کد {status})");
            return AuthResponse.Fail(
                status >= 500
                    ? $"سرور خطای داخلی داد (کد {status}). با مدیر تماس بگیرید."
                    : $"پاسخ خالی از سرور (کد {status}).");
        }

        // پاسخ HTML (مثلاً صفحهٔ خطای nginx یا IIS)
        if (raw.TrimStart().StartsWith('<'))
        {
            AppLog.Log("AUTH", $"پاسخ HTML از {path} (کد {status}). محتوا (بریده): " + (raw.Length > 200 ? raw[..200] + "..." : raw));
            return AuthResponse.Fail(
                status >= 500
                    ? $"خطای سرور (کد {status}). لاگ سرور را بررسی کنید یا با مدیر تماس بگیرید."
                    : $"پاسخ نامعتبر از سرور (کد {status}).");
        }

        try
        {
            // A non-success status that has a valid JSON body is still returned as it was parsed,
            // so Success comes from the body and not from the HTTP code.
            var result = JsonSerializer.Deserialize<AuthResponse>(raw, JsonOpts);
            // The JSON literal "null" deserializes to null.
            if (result == null)
                return AuthResponse.Fail($"پاسخ سرور خالی بود (کد {status}).");
            return result;
        }
        catch (JsonException jex)
        {
            AppLog.Log("AUTH", $"JSON نامعتبر از {path} (کد {status}): {jex.Message}");
            AppLog.Log("AUTH", $"پاسخ خام: " + (raw.Length > 200 ? raw[..200] + "..." : raw));
            // The status picks the message, e.g. 404 gives "invalid request", 502 gives "server
            // error", and 200 with broken JSON gives "unreadable".
            return AuthResponse.Fail(
                status is >= 400 and < 500
                    ? $"درخواست نامعتبر (کد {status})."
                    : status >= 500
                        ? $"سرور دچار خطا شد (کد {status}). با مدیر تماس بگیرید."
                        : "پاسخ سرور قابل خواندن نبود.");
        }
    }

    /// <summary>
    /// Case-insensitive matching lets a server field such as "success" fill Success.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };
}

public sealed class AuthResponse
{
    public bool Success { get; set; }
    public string Token { get; set; } = "";
    public string Message { get; set; } = "";
    public int UserId { get; set; }

    /// <summary>
    /// Fail sets only Success and Message, so Token stays "" and UserId stays 0.
    /// </summary>
    public static AuthResponse Fail(string message) => new() { Success = false, Message = message };

    /// <summary>کپچا برای ورود لازم است.</summary>
    public bool CaptchaRequired { get; set; }

    /// <summary>ثانیهٔ مسدودیِ باقیماندهٔ شناسهٔ ورود.</summary>
    public int LockedSeconds { get; set; }

    /// <summary>حسابِ دارای فکتور دوم: به‌جای نشستن، کدِ همان حساب خواسته می‌شود.</summary>
    public bool TwoFactorRequired { get; set; }

    /// <summary>نشانه‌ای که فکتور دوم با آن کامل می‌شود.</summary>
    public string TwoFactorToken { get; set; } = "";
}
