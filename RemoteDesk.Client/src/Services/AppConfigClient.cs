using System.Text.Json;

namespace RemoteDesk.Client.Services;

/// <summary>Public app settings the server hands out (GET /api/app/config), such as the Google sign-in client id.</summary>
public sealed class AppConfigClient
{
    private readonly string _baseUrl;

    public AppConfigClient(string serverUrl) => _baseUrl = serverUrl.TrimEnd('/');

    /// <summary>The Google OAuth client id; "" when the server has none (Google sign-in off) or on any error.</summary>
    public async Task<string> GetGoogleClientIdAsync()
    {
        try
        {
            using var http = HttpFactory.Create(TimeSpan.FromSeconds(15));
            using var resp = await http.GetAsync(_baseUrl + "/api/app/config");
            if (!resp.IsSuccessStatusCode)
            {
                AppLog.Log("AUTH", $"تنظیماتِ برنامه از سرور خوانده نشد (کد {(int)resp.StatusCode}).");
                return "";
            }
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            return doc.RootElement.TryGetProperty("googleClientId", out var v) && v.ValueKind == JsonValueKind.String
                ? (v.GetString() ?? "").Trim()
                : "";
        }
        catch (Exception ex)
        {
            AppLog.Log("AUTH", "دریافتِ تنظیماتِ برنامه ناموفق: " + ex.Message);
            return "";
        }
    }
}
