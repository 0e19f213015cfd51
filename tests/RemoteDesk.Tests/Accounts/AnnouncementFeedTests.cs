using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using RemoteDesk.Client.Managers;
using Xunit;

namespace RemoteDesk.Tests.Accounts;

public class AnnouncementFeedTests
{
    [Fact]
    public void Parse_keeps_items_with_text_and_serialize_round_trips()
    {
        // Parse lower-cases kind and trims text. It drops items whose text is empty, and gives an
        // item with no kind the kind "news".
        var items = AnnouncementFeed.Parse("""
            [{"kind":"Promo","text":" Half price ","url":"https://example.com/p"},
             {"kind":"news","text":""},
             {"text":"No kind","url":"javascript:alert(1)"}]
            """)!;

        Assert.Equal(new[]
        {
            new AnnouncementItem("promo", "Half price", "https://example.com/p"),
            new AnnouncementItem("news", "No kind", "javascript:alert(1)"),
        }, items);
        // HasLink holds for the https URL but not for the javascript: one, though Parse keeps that
        // URL as given.
        Assert.True(items[0].HasLink);
        Assert.False(items[1].HasLink);
        // Serialize must write what Parse reads back to equal records, since this text is what the
        // cache holds.
        Assert.Equal(items, AnnouncementFeed.Parse(AnnouncementFeed.Serialize(items)));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("{not json")]
    public void Parse_of_no_or_bad_cache_is_null(string? json) => Assert.Null(AnnouncementFeed.Parse(json));

    [Fact]
    public async Task Fetch_reads_the_server_list_and_gives_null_on_failure()
    {
        // A trailing slash on the base URL must still reach the route.
        await using (var api = await LoopbackApi.StartAsync(app => app.MapGet("/api/announcements",
            () => Results.Text("""[{"kind":"update","text":"v2 is out"}]""", "application/json"))))
            Assert.Equal(new[] { new AnnouncementItem("update", "v2 is out", null) }, await AnnouncementFeed.FetchAsync(api.Url + "/"));

        // A failing status gives null, the same as a missing or unreadable cache, not an empty
        // list.
        await using (var down = await LoopbackApi.StartAsync(app => app.MapGet("/api/announcements", () => Results.StatusCode(503))))
            Assert.Null(await AnnouncementFeed.FetchAsync(down.Url));
    }
}
