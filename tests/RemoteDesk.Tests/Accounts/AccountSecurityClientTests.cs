using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using RemoteDesk.Client.Services;
using Xunit;

namespace RemoteDesk.Tests.Accounts;

public class AccountSecurityClientTests
{
    [Fact]
    public async Task Overview_is_read_with_the_token_and_401_means_session_expired()
    {
        // Only the exact header "Bearer tok" is accepted. Any other token gets a 401 whose body
        // still says success false.
        await using var api = await LoopbackApi.StartAsync(app =>
            app.MapGet("/api/account/security", (HttpRequest req) => req.Headers.Authorization == "Bearer tok"
                ? Results.Json(new { success = true, message = "", data = new { username = "ali", twoFactorEnabled = true, recoveryCodesLeft = 4, sessions = new[] { new { id = 9L, current = true } } } })
                : Results.Json(new { success = false, message = "no" }, statusCode: 401)));

        var ok = await new AccountSecurityClient(api.Url, "tok").GetOverviewAsync();
        Assert.True(ok.Success);
        Assert.Equal("ali", ok.Data!.Value.GetProperty("username").GetString());
        Assert.Equal(9, ok.Data.Value.GetProperty("sessions")[0].GetProperty("id").GetInt64());

        var expired = await new AccountSecurityClient(api.Url, "old").GetOverviewAsync();
        // A 401 must set Unauthorized as well as clearing Success, so callers can tell an expired
        // session from other failures.
        Assert.True(expired.Unauthorized);
        Assert.False(expired.Success);
    }
}
