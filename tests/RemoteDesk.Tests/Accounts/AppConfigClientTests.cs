using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using RemoteDesk.Client.Services;
using Xunit;

namespace RemoteDesk.Tests.Accounts;

public class AppConfigClientTests
{
    [Fact]
    public async Task Google_client_id_comes_from_app_config_and_is_blank_when_unavailable()
    {
        await using (var api = await LoopbackApi.StartAsync(app =>
            app.MapGet("/api/app/config", () => Results.Json(new { googleClientId = "123.apps.googleusercontent.com" }))))
            Assert.Equal("123.apps.googleusercontent.com", await new AppConfigClient(api.Url).GetGoogleClientIdAsync());

        // No routes are mapped, so the request gets a 404. GetGoogleClientIdAsync must then return
        // an empty string, not null or an exception.
        await using (var none = await LoopbackApi.StartAsync(_ => { }))
            Assert.Equal("", await new AppConfigClient(none.Url).GetGoogleClientIdAsync());
    }
}
