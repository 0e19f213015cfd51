using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using RemoteDesk.Client.Services;
using Xunit;

namespace RemoteDesk.Tests.Accounts;

public class SyncClientTests
{
    private static bool Authorized(HttpRequest req) => req.Headers.Authorization == "Bearer tok";

    [Fact]
    public async Task Groups_and_contacts_are_read_and_pushed_with_the_token()
    {
        // Keyed by route segment. Bodies are cloned because the bound JsonElement is not usable
        // after the request ends.
        var pushed = new Dictionary<string, JsonElement>();
        await using var api = await LoopbackApi.StartAsync(app =>
        {
            app.MapGet("/api/sync/groups", (HttpRequest r) => Authorized(r)
                ? Results.Text("""[{"id":"g1","name":"Office","parentId":""}]""", "application/json") : Results.Unauthorized());
            app.MapGet("/api/sync/contacts", (HttpRequest r) => Authorized(r)
                ? Results.Text("""[{"deviceId":"123456789","displayName":"PC","groupName":"Office","groupIds":null}]""", "application/json") : Results.Unauthorized());
            // The foreach variable is captured per iteration, so each POST route writes under its
            // own key.
            foreach (var what in new[] { "groups", "contacts", "activity" })
                app.MapPost("/api/sync/" + what, (HttpRequest r, JsonElement body) =>
                {
                    if (!Authorized(r)) return Results.Unauthorized();
                    pushed[what] = body.Clone();
                    return Results.Ok();
                });
        });
        var sync = new SyncClient(api.Url, "tok");

        var groups = await sync.GetGroupsAsync();
        Assert.Equal(("g1", "Office", ""), (groups![0].Id, groups[0].Name, groups[0].ParentId));
        var contacts = await sync.GetContactsAsync();
        Assert.Equal("123456789", contacts![0].DeviceId);
        // A null groupIds from the server must come back as an empty list, not null.
        Assert.Empty(contacts[0].GroupIds);

        Assert.True(await sync.PushGroupsAsync(new() { new SyncGroup { Id = "g2", Name = "Home" } }));
        // GroupIds = { ... } adds to the list the new SyncContact already holds, so that list must
        // exist from construction.
        Assert.True(await sync.PushContactsAsync(new() { new SyncContact { DeviceId = "1", GroupIds = { "g2" } } }));
        Assert.True(await sync.PushActivityAsync(new SyncActivity
        {
            PeerId = "1", Direction = "Outgoing", ConnectionType = "Relay",
            StartedAt = new DateTime(2025, 3, 1, 10, 0, 0, DateTimeKind.Utc), DurationSeconds = 90,
        }));
        Assert.Equal("g2", pushed["groups"][0].GetProperty("id").GetString());
        Assert.Equal("g2", pushed["contacts"][0].GetProperty("groupIds")[0].GetString());
        // StartedAt must be sent as UTC ISO 8601 with a Z suffix, and property names in camelCase.
        Assert.Equal("2025-03-01T10:00:00Z", pushed["activity"].GetProperty("startedAt").GetString());
        Assert.Equal(90, pushed["activity"].GetProperty("durationSeconds").GetInt32());
    }

    [Fact]
    public async Task Expired_token_gives_null_and_false()
    {
        await using var api = await LoopbackApi.StartAsync(app =>
        {
            app.MapGet("/api/sync/contacts", () => Results.Unauthorized());
            app.MapPost("/api/sync/groups", () => Results.Unauthorized());
        });
        var sync = new SyncClient(api.Url, "old");

        // A 401 gives null on reads and false on pushes. Neither throws.
        Assert.Null(await sync.GetContactsAsync());
        Assert.False(await sync.PushGroupsAsync(new()));
    }
}
