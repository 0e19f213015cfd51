using System.Diagnostics;
using System.Text.Json;
using RemoteDesk.Client.Services;

namespace RemoteDesk.Client.Managers;

/// <summary>One line of the bottom news bar. Kind: "news", "update", "product" or "promo".</summary>
public sealed record AnnouncementItem(string Kind, string Display, string? Url)
{
    /// <summary>Only absolute http(s) links are opened.</summary>
    public bool HasLink => IsWebLink(Url);

    internal static bool IsWebLink(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);
}

/// <summary>
/// The server's announcements (GET /api/announcements → [{kind, text, url}]); the same JSON is
/// the disk cache (AddressBookData.CachedAnnouncementsJson).
/// </summary>
public static class AnnouncementFeed
{
    private sealed record Wire(string? Kind, string? Text, string? Url);

    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    /// <summary>null for blank or unreadable JSON; items without text are left out.</summary>
    public static List<AnnouncementItem>? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var wire = JsonSerializer.Deserialize<List<Wire?>>(json, JsonOpts);
            if (wire == null) return null;
            return wire
                .Where(w => !string.IsNullOrWhiteSpace(w?.Text))
                .Select(w => new AnnouncementItem(
                    string.IsNullOrWhiteSpace(w!.Kind) ? "news" : w.Kind.Trim().ToLowerInvariant(),
                    w.Text!.Trim(),
                    string.IsNullOrWhiteSpace(w.Url) ? null : w.Url.Trim()))
                .ToList();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static string Serialize(List<AnnouncementItem> items) =>
        JsonSerializer.Serialize(items.Select(i => new Wire(i.Kind, i.Display, i.Url)), JsonOpts);

    /// <summary>null = no answer (keep what is shown); an empty list clears the bar.</summary>
    public static async Task<List<AnnouncementItem>?> FetchAsync(string serverUrl)
    {
        try
        {
            using var http = HttpFactory.Create(TimeSpan.FromSeconds(15));
            using var resp = await http.GetAsync(serverUrl.TrimEnd('/') + "/api/announcements");
            if (!resp.IsSuccessStatusCode)
            {
                AppLog.Log("NEWS", $"اطلاعیه‌ها خوانده نشد (کد {(int)resp.StatusCode}).");
                return null;
            }
            return Parse(await resp.Content.ReadAsStringAsync());
        }
        catch (Exception ex)
        {
            AppLog.Log("NEWS", "دریافتِ اطلاعیه‌ها ناموفق: " + ex.Message);
            return null;
        }
    }

    /// <summary>Opens an http(s) link in the default browser; anything else is ignored.</summary>
    public static void OpenLink(string? url)
    {
        if (!AnnouncementItem.IsWebLink(url)) return;
        try { Process.Start(new ProcessStartInfo(url!) { UseShellExecute = true }); }
        catch (Exception ex) { AppLog.Log("NEWS", "باز کردنِ پیوند ناموفق: " + ex.Message); }
    }
}
