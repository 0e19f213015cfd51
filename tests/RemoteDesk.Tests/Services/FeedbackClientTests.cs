using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using RemoteDesk.Client.Services;
using RemoteDesk.Tests.Accounts;
using Xunit;

namespace RemoteDesk.Tests.Services;

/// <summary>FeedbackClient against a small /api/feedback endpoint hosted on loopback.</summary>
public class FeedbackClientTests
{
    [Fact]
    public async Task Message_with_attachment_is_sent_then_tracked_with_its_reply()
    {
        IFormCollection? form = null;
        string? sentAuth = null, trackAuth = null, trackCodes = null;
        await using var api = await LoopbackApi.StartAsync(a =>
        {
            // The image goes out as base64, and the client must return the decoded bytes.
            a.MapGet("/api/feedback/captcha", () => Results.Json(new { id = "c1", image = Convert.ToBase64String(new byte[] { 1, 2, 3 }) }));
            a.MapPost("/api/feedback", async (HttpRequest r) =>
            {
                form = await r.ReadFormAsync();
                sentAuth = r.Headers.Authorization;
                return Results.Json(new { ok = true, code = "PN-7" });
            });
            a.MapGet("/api/feedback/track", (HttpRequest r) =>
            {
                trackCodes = r.Query["codes"];
                trackAuth = r.Headers.Authorization;
                return Results.Json(new { items = new[] { new { code = "PN-7", kind = "باگ", subject = "Crash", status = "پاسخ داده شد",
                    createdUtc = "2026-01-02T03:04:05Z", reply = "Fixed in 2.1", repliedUtc = (string?)null } } });
            });
        });
        // Trailing slash here and none in the next test, so both base URL forms must work.
        var client = new FeedbackClient(api.Url + "/");

        var captcha = await client.GetCaptchaAsync();
        Assert.Equal("c1", captcha!.Value.Id);
        Assert.Equal(new byte[] { 1, 2, 3 }, captcha.Value.Image);

        var log = new FeedbackClient.Attachment("peldenor-log-20260102-0304.txt", "line one"u8.ToArray());
        var sent = await client.SubmitAsync(1, "Ali", "ali@example.com", "Crash", "It crashes on start.", new[] { log },
            "c1", "42", "", "123456789");
        Assert.Equal((true, "PN-7", ""), (sent.Ok, sent.Code, sent.Error));
        // An empty token sends no Authorization header.
        Assert.Null(sentAuth);
        // website is still sent, as an empty field.
        Assert.Equal(("1", "app", "c1", "42", "123456789", ""),
            (form!["kind"].ToString(), form["source"].ToString(), form["captchaId"].ToString(), form["captchaAnswer"].ToString(),
             form["deviceId"].ToString(), form["website"].ToString()));
        var file = Assert.Single(form.Files);
        // The part is named "files", and its 8 bytes are "line one".
        Assert.Equal(("files", log.FileName, 8L), (file.Name, file.FileName, file.Length));

        var items = await client.TrackAsync(new[] { "PN-7", "PN-3" }, "tok");
        // Codes are joined with commas, and the token travels as a Bearer header.
        Assert.Equal(("PN-7,PN-3", "Bearer tok"), (trackCodes, trackAuth));
        var item = Assert.Single(items!);
        // createdUtc is compared as a UTC instant, and a null repliedUtc stays null.
        Assert.Equal(("باگ", "Fixed in 2.1", new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), (DateTime?)null),
            (item.Kind, item.Reply, item.CreatedUtc.ToUniversalTime(), item.RepliedUtc));
    }

    [Fact]
    public async Task Refusals_and_server_errors_come_back_as_failures()
    {
        await using var api = await LoopbackApi.StartAsync(a =>
        {
            // Subject "captcha" gets a 400 refusal with the captcha flag. Any other subject gets a
            // bare 500.
            a.MapPost("/api/feedback", async (HttpRequest r) => (await r.ReadFormAsync())["subject"] == "captcha"
                ? Results.Json(new { ok = false, error = "کدِ امنیتی نادرست است.", captcha = true }, statusCode: 400)
                : Results.StatusCode(500));
            a.MapGet("/api/feedback/track", () => Results.Unauthorized());
        });
        var client = new FeedbackClient(api.Url);
        var none = Array.Empty<FeedbackClient.Attachment>();

        var captcha = await client.SubmitAsync(0, "", "", "captcha", "A question of mine.", none, "c1", "0", "", "");
        // The body's error text is passed through, and its captcha field sets RequiresCaptcha.
        Assert.Equal((false, "کدِ امنیتی نادرست است.", true), (captcha.Ok, captcha.Error, captcha.RequiresCaptcha));

        var failed = await client.SubmitAsync(0, "", "", "other", "A question of mine.", none, "", "", "tok", "");
        Assert.False(failed.Ok);
        // Without a body, the error names the status code.
        Assert.Contains("(500)", failed.Error);

        // A 401 on track gives null, not an exception.
        Assert.Null(await client.TrackAsync(new[] { "PN-7" }, null));
    }
}
