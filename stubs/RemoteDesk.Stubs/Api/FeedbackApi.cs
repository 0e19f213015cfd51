// Stand-in for PeldeNor's support API (not the real service): /api/feedback, messages kept in memory.
namespace RemoteDesk.Stubs;

/// <summary>
/// Support messages: a captcha for guests, the multipart send (signed-in users need no captcha)
/// answering {ok, code, error, captcha}, and tracking by code or by the account.
/// </summary>
internal static class FeedbackApi
{
    private static readonly string[] Kinds = { "Question", "Bug report", "Suggestion", "Cooperation", "Enterprise purchase" };
    private static readonly string[] AllowedExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".pdf", ".txt", ".log" };
    private const int MaxFiles = 3;
    private const long MaxFileBytes = 2 * 1024 * 1024, MaxTotalBytes = 5 * 1024 * 1024;

    private static IResult Fail(string error, bool captcha = false) =>
        Results.Json(new { ok = false, code = "", error, captcha }, statusCode: 400);

    public static void MapFeedbackApi(this WebApplication app)
    {
        app.MapGet("/api/feedback/captcha", (ApiStore store) =>
        {
            lock (store)
            {
                var (id, png) = store.NewCaptcha();
                return Results.Json(new { id, image = Convert.ToBase64String(png) });
            }
        });

        app.MapPost("/api/feedback", async (HttpRequest req, ApiStore store) =>
        {
            if (!req.HasFormContentType) return Fail("The message must be sent as a form.");
            var form = await req.ReadFormAsync();
            string F(string key) => form[key].ToString().Trim();

            if (!int.TryParse(F("kind"), out var kind) || kind < 0 || kind >= Kinds.Length) return Fail("Unknown message kind.");
            if (F("subject").Length == 0) return Fail("Write a subject.");
            if (F("body").Length < 10) return Fail("The message is too short (at least 10 characters).");
            var files = form.Files.GetFiles("files");
            if (files.Count > MaxFiles) return Fail($"At most {MaxFiles} attachments.");
            if (files.Any(f => f.Length > MaxFileBytes) || files.Sum(f => f.Length) > MaxTotalBytes)
                return Fail("The attachments are too large (2 MB each, 5 MB together).");
            if (files.Any(f => !AllowedExtensions.Contains(Path.GetExtension(f.FileName).ToLowerInvariant())))
                return Fail("This kind of file can't be attached.");

            lock (store)
            {
                var user = store.SessionOf(req.HttpContext)?.UserId;
                if (user == null && !store.TakeCaptcha(F("captchaId"), F("captchaAnswer")))
                    return Fail("The security code is wrong.", captcha: true);
                string code;
                do code = "PN-" + System.Security.Cryptography.RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6);
                while (store.Feedback.Any(x => x.Code == code));
                var item = new FeedbackItem(code, kind, F("subject"), F("body"), user)
                {
                    Name = F("name"), Contact = F("contact"), DeviceId = F("deviceId")
                };
                item.Files.AddRange(files.Select(f => (f.FileName, (int)f.Length)));
                store.Feedback.Add(item);
                store.Log("Support message {Code} ({Kind}) from {Name} <{Contact}>: {Subject}; {Files} attachment(s)",
                    code, Kinds[kind], item.Name, item.Contact, item.Subject, item.Files.Count);
                return Results.Json(new { ok = true, code, error = "", captcha = false });
            }
        });

        // Messages by tracking code, and with a valid token also every message the account sent.
        app.MapGet("/api/feedback/track", (string? codes, ApiStore store, HttpContext ctx) =>
        {
            var wanted = (codes ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            lock (store)
            {
                var user = store.SessionOf(ctx)?.UserId;
                var items = store.Feedback
                    .Where(f => wanted.Contains(f.Code, StringComparer.OrdinalIgnoreCase) || (user != null && f.UserId == user))
                    .Select(f => new
                    {
                        code = f.Code, kind = Kinds[f.Kind], subject = f.Subject, status = "Waiting for a reply",
                        createdUtc = f.CreatedUtc, reply = "", repliedUtc = (DateTime?)null
                    })
                    .ToList();
                return Results.Json(new { items });
            }
        });
    }
}
