using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using RemoteDesk.Client.Services;
using Xunit;

namespace RemoteDesk.Tests.Accounts;

public class UserAuthClientTests
{
    [Fact]
    public async Task Register_then_verify_code_returns_token_and_user()
    {
        // The handlers copy each request body here so the test can check what the client sent.
        // Clone keeps the copy usable after the request.
        JsonElement reg = default, verify = default;
        await using var api = await LoopbackApi.StartAsync(app =>
        {
            app.MapPost("/api/auth/register", (JsonElement b) => { reg = b.Clone(); return Results.Json(new { success = true, token = "t1", userId = 7 }); });
            app.MapPost("/api/auth/verify-code", (JsonElement b) => { verify = b.Clone(); return Results.Json(new { success = true, token = "t2" }); });
        });
        var auth = new UserAuthClient(api.Url);

        // A null mobile must be sent as a JSON null, not left out. deviceName is filled from the
        // machine name, not from any argument.
        var r = await auth.RegisterAsync("a@b.c", null, "a@b.c", "secret1", "Ali", "");
        Assert.True(r.Success);
        Assert.Equal(("t1", 7), (r.Token, r.UserId));
        Assert.Equal(JsonValueKind.Null, reg.GetProperty("mobile").ValueKind);
        Assert.Equal(Environment.MachineName, reg.GetProperty("deviceName").GetString());

        var v = await auth.VerifyCodeAsync("a@b.c", "email", "123456");
        Assert.Equal("t2", v.Token);
        Assert.Equal("email", verify.GetProperty("kind").GetString());
    }

    [Fact]
    public async Task Login_asks_for_captcha_then_second_factor_then_signs_in()
    {
        await using var api = await LoopbackApi.StartAsync(app =>
        {
            app.MapGet("/api/auth/captcha", () => Results.Json(new { id = "c1", image = Convert.ToBase64String(new byte[] { 1, 2, 3 }) }));
            // The server picks the step from the body. A null captchaId gets a 401 with
            // captchaRequired. Answer x7 gets the two-factor prompt. Anything else gets a 400.
            app.MapPost("/api/auth/login", (JsonElement b) =>
                b.GetProperty("captchaId").ValueKind == JsonValueKind.Null
                    ? Results.Json(new { success = false, captchaRequired = true, message = "captcha" }, statusCode: 401)
                    : b.GetProperty("captchaAnswer").GetString() == "x7"
                        ? Results.Json(new { success = false, twoFactorRequired = true, twoFactorToken = "tf" })
                        : Results.Json(new { success = false, message = "wrong" }, statusCode: 400));
            app.MapPost("/api/auth/login-2fa", (JsonElement b) => b.GetProperty("twoFactorToken").GetString() == "tf" && b.GetProperty("code").GetString() == "654321"
                ? Results.Json(new { success = true, token = "tok", userId = 3 })
                : Results.Json(new { success = false, message = "bad code" }, statusCode: 401));
        });
        var auth = new UserAuthClient(api.Url);

        // Without a captcha, captchaId must still be sent, as JSON null, because the route reads
        // that property.
        var first = await auth.LoginAsync("ali", "pw");
        Assert.True(first.CaptchaRequired);
        Assert.False(first.Success);

        var captcha = await auth.GetCaptchaAsync();
        Assert.Equal("c1", captcha!.Value.CaptchaId);
        // The image arrives as base64 and must come out as the decoded raw bytes.
        Assert.Equal(new byte[] { 1, 2, 3 }, captcha.Value.Png);

        var second = await auth.LoginAsync("ali", "pw", captcha.Value.CaptchaId, "x7");
        Assert.True(second.TwoFactorRequired);

        // A wrong code gets a 401 and must be reported as a plain failure, not thrown.
        Assert.False((await auth.LoginTwoFactorAsync(second.TwoFactorToken, "000000")).Success);
        var done = await auth.LoginTwoFactorAsync(second.TwoFactorToken, "654321");
        Assert.Equal((true, "tok", 3), (done.Success, done.Token, done.UserId));
    }

    /// <summary>
    /// An HTML, empty or non-JSON body must not throw, and Message has to include the numeric
    /// status.
    /// </summary>
    [Theory]
    [InlineData(502, "<html>Bad Gateway</html>")]
    [InlineData(500, "")]
    [InlineData(400, "not json")]
    public async Task Unreadable_answers_fail_with_the_status_code(int status, string body)
    {
        await using var api = await LoopbackApi.StartAsync(app =>
            app.MapPost("/api/auth/login", () => Results.Text(body, "text/html", statusCode: status)));

        var r = await new UserAuthClient(api.Url).LoginAsync("ali", "pw");
        Assert.False(r.Success);
        Assert.Contains(status.ToString(), r.Message);
    }

    [Fact]
    public async Task Logout_sends_the_bearer_token()
    {
        await using var api = await LoopbackApi.StartAsync(app =>
            app.MapPost("/api/auth/logout", (HttpRequest req) =>
                req.Headers.Authorization == "Bearer tok" && req.ContentType!.StartsWith("application/json") ? Results.Ok() : Results.Unauthorized()));
        var auth = new UserAuthClient(api.Url);

        Assert.True(await auth.LogoutAsync("tok"));
        Assert.False(await auth.LogoutAsync("expired"));
    }
}
