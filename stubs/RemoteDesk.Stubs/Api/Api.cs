// Stand-in for PeldeNor's HTTP API under /api (not the real service): registration of its parts, its settings,
// and the small public endpoints (app config, announcements, address echo) and contact sync.
namespace RemoteDesk.Stubs;

public static class ApiEndpoints
{
    public static IServiceCollection AddApi(this IServiceCollection services) => services.AddSingleton<ApiStore>();

    /// <summary>Maps every /api endpoint the client calls.</summary>
    public static WebApplication MapApi(this WebApplication app)
    {
        app.MapAuthApi();
        app.MapAccountApi();
        app.MapFeedbackApi();

        app.MapGet("/api/app/config", (StubSettings s) => Results.Json(new { googleClientId = s.GoogleClientId }));
        app.MapGet("/api/announcements", (StubSettings s) => Results.Json(s.Announcements));
        app.MapGet("/api/net/whoami", (HttpContext ctx) => Results.Json(new { ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "" }));

        // Contact sync (Bearer): a POST replaces the account's list, activity is appended.
        app.MapGet("/api/sync/groups", (HttpContext ctx, ApiStore store) =>
            store.WithUser(ctx, u => Results.Json(u.Groups)));
        app.MapPost("/api/sync/groups", (HttpContext ctx, ApiStore store, List<SyncGroup> groups) =>
            store.WithUser(ctx, u => { u.Groups = groups; return Results.Ok(); }));
        app.MapGet("/api/sync/contacts", (HttpContext ctx, ApiStore store) =>
            store.WithUser(ctx, u => Results.Json(u.Contacts)));
        app.MapPost("/api/sync/contacts", (HttpContext ctx, ApiStore store, List<SyncContact> contacts) =>
            store.WithUser(ctx, u => { u.Contacts = contacts; return Results.Ok(); }));
        app.MapPost("/api/sync/activity", (HttpContext ctx, ApiStore store, SyncActivity activity) =>
            store.WithUser(ctx, u => { u.Activity.Add(activity); return Results.Ok(); }));
        return app;
    }
}

internal sealed record SyncGroup(string Id, string Name, string ParentId);
internal sealed record SyncContact(string DeviceId, string DisplayName, string GroupName, List<string>? GroupIds);
internal sealed record SyncActivity(string PeerId, string PeerName, string Direction, string ConnectionType, DateTime StartedAt, int DurationSeconds);

/// <summary>One line of the client's news bar (GET /api/announcements).</summary>
public sealed class Announcement
{
    /// <summary>"news", "update", "product" or "promo".</summary>
    public string Kind { get; set; } = "news";
    public string Text { get; set; } = "";
    public string? Url { get; set; }
}

public sealed partial class StubSettings
{
    /// <summary>Google sign-in client id handed out by /api/app/config; empty = Google sign-in off.</summary>
    public string GoogleClientId { get; set; } = "";
    public List<Announcement> Announcements { get; set; } = new();
    /// <summary>Failed sign-ins of one identifier after which the captcha is asked.</summary>
    public int LoginCaptchaAfterFailures { get; set; } = 3;
    /// <summary>Failed sign-ins of one identifier after which it is locked for LoginLockSeconds.</summary>
    public int LoginLockAfterFailures { get; set; } = 5;
    public int LoginLockSeconds { get; set; } = 300;
}
