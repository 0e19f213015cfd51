/*
 * Calls the server's support endpoints: it fetches a captcha, posts a message with attachments as
 * multipart form data, and looks up replies by tracking code. Each call makes its own client
 * through HttpFactory with its own timeout and disposes it afterwards. Failures are logged through
 * AppLog and returned as null or as a tuple with Ok false, never thrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace RemoteDesk.Client.Services;

/// <summary>کلاینت قطعهٔ پشتیبانی در برنامهٔ اصلی — ارسال/پیگیریِ پیام و نظر</summary>
public sealed class FeedbackClient
{
    /// <summary>سقف تعداد و حجم پیوست‌ها</summary>
    public const int MaxFiles = 3;
    /// <summary>
    /// Byte limits are 2 * 1024 * 1024 = 2,097,152 per file and 5,242,880 in total, so three files
    /// at the per-file maximum (6,291,456) exceed the total.
    /// </summary>
    public const long MaxFileBytes = 2 * 1024 * 1024;
    public const long MaxTotalBytes = 5 * 1024 * 1024;
    public static readonly string[] AllowedExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".pdf", ".txt", ".log" };

    /// <summary>
    /// Case-insensitive matching lets camelCase keys such as "code" bind to TrackItem's PascalCase
    /// constructor parameters.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>یک پیوست: نام فایل و محتوا (حداکثر ۲ مگابایت هرکدام، ۳ تا، ۵ مگابایت جمعاً)</summary>
    public sealed record Attachment(string FileName, byte[] Data);

    /// <summary>یک پیام از دید مشتری: وضعیت و پاسخ</summary>
    public sealed record TrackItem(string Code, string Kind, string Subject, string Status,
        DateTime CreatedUtc, string Reply, DateTime? RepliedUtc);

    private readonly string _baseUrl;
    /// <summary>
    /// Trailing slashes are trimmed because every endpoint path added later starts with '/', which
    /// avoids a doubled slash.
    /// </summary>
    public FeedbackClient(string serverUrl) => _baseUrl = serverUrl.TrimEnd('/');

    /// <summary>دریافتِ کدِ امنیتی (شناسه و تصویر)</summary>
    public async Task<(string Id, byte[] Image)?> GetCaptchaAsync()
    {
        try
        {
            using var http = HttpFactory.Create(TimeSpan.FromSeconds(15));
            var json = await http.GetStringAsync(_baseUrl + "/api/feedback/captcha");
            using var doc = JsonDocument.Parse(json);
            // A missing "id" or "image" throws KeyNotFoundException and bad base64 throws
            // FormatException. Both reach the catch and return null, while a null image string
            // decodes to an empty array.
            var id = doc.RootElement.GetProperty("id").GetString() ?? "";
            var img = Convert.FromBase64String(doc.RootElement.GetProperty("image").GetString() ?? "");
            return (id, img);
        }
        catch (Exception ex) { AppLog.Log("FEEDBACK", "دریافتِ کدِ امنیتی ناموفق: " + ex.Message); return null; }
    }

    /// <summary>ارسالِ پیام با پیوست‌ها (هر پیوست: نام + محتوا)</summary>
    public async Task<(bool Ok, string Code, string Error, bool RequiresCaptcha)> SubmitAsync(int kind, string name, string contact,
        string subject, string body, IReadOnlyList<Attachment> files,
        string captchaId, string captchaAnswer, string accessToken, string deviceId)
    {
        try
        {
            using var form = new MultipartFormDataContent();
            // Null values are sent as empty UTF-8 strings, so every field is always present in the
            // form.
            void AddField(string key, string value) => form.Add(new StringContent(value ?? "", Encoding.UTF8), key);
            AddField("kind", kind.ToString());
            AddField("source", "app");
            AddField("name", name);
            AddField("contact", contact);
            AddField("subject", subject);
            AddField("body", body);
            AddField("deviceId", deviceId);
            AddField("appVersion", typeof(FeedbackClient).Assembly.GetName().Version?.ToString() ?? "");
            AddField("os", System.Runtime.InteropServices.RuntimeInformation.OSDescription);
            AddField("captchaId", captchaId);
            AddField("captchaAnswer", captchaAnswer);
            AddField("website", "");
            foreach (var f in files)
            {
                // Every attachment uses the same part name "files", in input order.
                form.Add(new ByteArrayContent(f.Data), "files", f.FileName);
            }

            using var http = HttpFactory.Create(TimeSpan.FromSeconds(90));
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/feedback") { Content = form };
            // The bearer header is added only for a non-empty token, and without one the request
            // carries just the captcha fields.
            if (!string.IsNullOrEmpty(accessToken))
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

            using var resp = await http.SendAsync(req);
            var json = await resp.Content.ReadAsStringAsync();
            // The body is parsed whatever the HTTP status, so a JSON error on a 4xx is still read.
            // An empty body becomes {}, which yields Ok false.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            var ok = doc.RootElement.TryGetProperty("ok", out var oEl) && oEl.ValueKind == JsonValueKind.True;
            var code = doc.RootElement.TryGetProperty("code", out var cEl) ? cEl.GetString() ?? "" : "";
            var error = doc.RootElement.TryGetProperty("error", out var eEl) ? eEl.GetString() ?? "" : "";
            var captcha = doc.RootElement.TryGetProperty("captcha", out var kEl) && kEl.ValueKind == JsonValueKind.True;
            // When the server sends no error text, the status code fills it in, so a 500 with an
            // empty body gives the message ending in (500).
            if (!ok && error.Length == 0) error = $"خطای سرور ({(int)resp.StatusCode}).";
            AppLog.Log("FEEDBACK", ok ? "پیام ثبت شد — کدِ پیگیری " + code : "ارسالِ پیام ناموفق: " + error);
            return (ok, code, error, captcha);
        }
        catch (Exception ex)
        {
            AppLog.Log("FEEDBACK", "ارسالِ پیام ناموفق: " + ex.Message);
            return (false, "", "ارتباط با سرور برقرار نشد. دوباره تلاش کنید.", false);
        }
    }

    /// <summary>پیگیریِ وضعیت و پاسخِ پیام‌ها؛ null یعنی خواندنی نبود (شبکه/سرور)</summary>
    public async Task<List<TrackItem>?> TrackAsync(IEnumerable<string> codes, string? accessToken)
    {
        try
        {
            using var http = HttpFactory.Create(TimeSpan.FromSeconds(20));
            // The codes are joined with commas before escaping, so the commas travel as %2C:
            // ["A1","B2"] becomes codes=A1%2CB2.
            var url = _baseUrl + "/api/feedback/track?codes=" + Uri.EscapeDataString(string.Join(",", codes));
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrEmpty(accessToken))
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            using var resp = await http.SendAsync(req);
            // A non-success status, or a body with no "items", returns null so callers can tell it
            // apart from an empty list. An "items" value of JSON null gives an empty list.
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            if (!doc.RootElement.TryGetProperty("items", out var items)) return null;
            return JsonSerializer.Deserialize<List<TrackItem>>(items, Json) ?? new();
        }
        catch (Exception ex) { AppLog.Log("FEEDBACK", "دریافتِ پاسخ\u200Cها ناموفق: " + ex.Message); return null; }
    }
}
