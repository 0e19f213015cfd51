using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using OtpNet;
using RemoteDesk.Client.Managers;
using RemoteDesk.Client.Models;
using RemoteDesk.Client.Services;
using RemoteDesk.Client.Services.Nat;
using RemoteDesk.Stubs;
using Xunit;

namespace RemoteDesk.Tests.Stubs;

/// <summary>The client's API classes against the stand-in API, started in-process on loopback.</summary>
public class ApiTests
{
    private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    private sealed class Api : IAsyncDisposable
    {
        public required WebApplication App;
        public required string Url;
        public ApiStore Store => App.Services.GetRequiredService<ApiStore>();
        public UserAuthClient Auth => new(Url);
        public ValueTask DisposeAsync() => App.DisposeAsync();
    }

    private static async Task<Api> StartAsync(params string[] settings)
    {
        HttpFactory.CurrentProxy = new ProxySettings { Mode = NetConnectionMode.Direct };
        var app = StubHost.Create(["--Stubs:HttpPort=0", "--Stubs:RelayPort=0", "--Stubs:StunPort=0", "--Stubs:StunAltPort=0", .. settings]);
        await app.StartAsync();
        return new Api { App = app, Url = app.Urls.First() };
    }

    /// <summary>Signs up and verifies an e-mail account; its registration token.</summary>
    private static async Task<string> SignUpAsync(Api api, string email, string password = "secret1")
    {
        var reg = await api.Auth.RegisterAsync(email, null, email, password, "Ali", "");
        Assert.True(reg.Success, reg.Message);
        Assert.True((await api.Auth.VerifyCodeAsync(email, "email", api.Store.LastCode(email)!)).Success);
        return reg.Token;
    }

    /// <summary>RFC 6238: HMAC-SHA1 over the 30-second step counter, dynamic truncation, 6 digits.</summary>
    private static string Totp(string base32Secret, long stepOffset = 0)
    {
        var counter = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30 + stepOffset);
        var h = HMACSHA1.HashData(Base32Encoding.ToBytes(base32Secret), counter);
        var bin = BinaryPrimitives.ReadInt32BigEndian(h.AsSpan(h[^1] & 0x0F)) & 0x7FFFFFFF;
        return (bin % 1_000_000).ToString("D6");
    }

    [Fact]
    public async Task Sign_up_with_a_mailed_code_then_sign_in_link_the_device_and_sign_out()
    {
        await using var api = await StartAsync();
        var reg = await api.Auth.RegisterAsync("a@b.c", null, "a@b.c", "secret1");
        Assert.True(reg.Success);
        Assert.True(reg.UserId > 0);
        Assert.False((await api.Auth.RegisterAsync("a@b.c", null, "a@b.c", "secret1")).Success);

        Assert.True((await api.Auth.SendCodeAsync("a@b.c", "email")).Success);
        var code = api.Store.LastCode("a@b.c")!;
        Assert.False((await api.Auth.VerifyCodeAsync("a@b.c", "email", code == "000000" ? "111111" : "000000")).Success);
        Assert.True((await api.Auth.VerifyCodeAsync("a@b.c", "email", code)).Success);

        var login = await api.Auth.LoginAsync("A@B.C", "secret1");
        Assert.True(login.Success, login.Message);
        Assert.Equal(reg.UserId, login.UserId);
        Assert.True(await api.Auth.LinkDeviceAsync(login.Token, "123456789", "s3cret", true));
        Assert.True(await api.Auth.LinkDeviceAsync(login.Token, "123456789", "s3cret", false));
        Assert.False(await api.Auth.LinkDeviceAsync("bad-token", "123456789", "s3cret", true));

        var overview = await new AccountSecurityClient(api.Url, login.Token).GetOverviewAsync();
        Assert.True(overview.Success);
        Assert.Equal("a@b.c", overview.Data!.Value.GetProperty("username").GetString());
        Assert.Equal(2, overview.Data.Value.GetProperty("sessions").GetArrayLength());

        Assert.True(await api.Auth.LogoutAsync(login.Token));
        Assert.True((await new AccountSecurityClient(api.Url, login.Token).GetOverviewAsync()).Unauthorized);
    }

    [Fact]
    public async Task Two_factor_setup_then_sign_in_takes_a_totp_or_a_recovery_code_once()
    {
        await using var api = await StartAsync();
        var account = new AccountSecurityClient(api.Url, await SignUpAsync(api, "a@b.c"));

        var setup = await account.BeginTwoFactorAsync();
        var secret = setup.Data!.Value.GetProperty("secret").GetString()!;
        Assert.Equal(PngSignature, Convert.FromBase64String(setup.Data.Value.GetProperty("qrPng").GetString()!)[..8]);
        Assert.False((await account.EnableTwoFactorAsync(Totp(secret, -10))).Success);
        var enabled = await account.EnableTwoFactorAsync(Totp(secret));
        Assert.True(enabled.Success, enabled.Message);
        var recovery = enabled.Data!.Value.GetProperty("recoveryCodes").EnumerateArray().Select(c => c.GetString()!).ToList();
        Assert.Equal(10, recovery.Count);
        Assert.True((await account.GetOverviewAsync()).Data!.Value.GetProperty("twoFactorEnabled").GetBoolean());

        var login = await api.Auth.LoginAsync("a@b.c", "secret1");
        Assert.True(login.TwoFactorRequired);
        Assert.Equal("", login.Token);
        Assert.False((await api.Auth.LoginTwoFactorAsync(login.TwoFactorToken, Totp(secret, 10))).Success);
        var done = await api.Auth.LoginTwoFactorAsync(login.TwoFactorToken, Totp(secret));
        Assert.True(done.Success, done.Message);
        Assert.NotEqual("", done.Token);

        var again = await api.Auth.LoginAsync("a@b.c", "secret1");
        Assert.True((await api.Auth.LoginTwoFactorAsync(again.TwoFactorToken, recovery[0])).Success);
        var third = await api.Auth.LoginAsync("a@b.c", "secret1");
        Assert.False((await api.Auth.LoginTwoFactorAsync(third.TwoFactorToken, recovery[0])).Success);

        Assert.True((await account.DisableTwoFactorAsync("secret1", Totp(secret))).Success);
        Assert.True((await api.Auth.LoginAsync("a@b.c", "secret1")).Success);
    }

    [Fact]
    public async Task Repeated_failures_ask_for_a_captcha_then_lock_the_identifier()
    {
        await using var api = await StartAsync("--Stubs:LoginCaptchaAfterFailures=2", "--Stubs:LoginLockAfterFailures=3");
        await SignUpAsync(api, "a@b.c");

        Assert.False((await api.Auth.LoginAsync("a@b.c", "wrong1")).CaptchaRequired);
        Assert.True((await api.Auth.LoginAsync("a@b.c", "wrong1")).CaptchaRequired);
        var noCaptcha = await api.Auth.LoginAsync("a@b.c", "secret1");
        Assert.True(noCaptcha.CaptchaRequired);
        Assert.False(noCaptcha.Success);

        var captcha = (await api.Auth.GetCaptchaAsync())!.Value;
        Assert.Equal(PngSignature, captcha.Png[..8]);
        var answer = api.Store.CaptchaAnswer(captcha.CaptchaId)!;
        Assert.True((await api.Auth.LoginAsync("a@b.c", "secret1", captcha.CaptchaId, answer + "9")).CaptchaRequired);

        // A captcha answers once; the third wrong password locks.
        captcha = (await api.Auth.GetCaptchaAsync())!.Value;
        var locked = await api.Auth.LoginAsync("a@b.c", "wrong1", captcha.CaptchaId, api.Store.CaptchaAnswer(captcha.CaptchaId));
        Assert.True(locked.LockedSeconds > 0);
        var stillLocked = await api.Auth.LoginAsync("a@b.c", "secret1");
        Assert.False(stillLocked.Success);
        Assert.True(stillLocked.LockedSeconds > 0);
    }

    [Fact]
    public async Task Password_username_and_sessions_change_through_the_account_client()
    {
        await using var api = await StartAsync();
        var regToken = await SignUpAsync(api, "a@b.c");
        var other = (await api.Auth.LoginAsync("a@b.c", "secret1")).Token;
        var me = (await api.Auth.LoginAsync("a@b.c", "secret1")).Token;
        var account = new AccountSecurityClient(api.Url, me);

        Assert.False((await account.ChangePasswordAsync("nope11", "better2")).Success);
        Assert.True((await account.ChangePasswordAsync("secret1", "better2")).Success);
        Assert.False((await api.Auth.LoginAsync("a@b.c", "secret1")).Success);
        Assert.True((await account.ChangeUsernameAsync("ali", "better2")).Success);
        Assert.True((await api.Auth.LoginAsync("ali", "better2")).Success);

        var sessions = (await account.GetOverviewAsync()).Data!.Value.GetProperty("sessions").EnumerateArray().ToList();
        var otherId = sessions.Single(s => !s.GetProperty("current").GetBoolean() && s.GetProperty("deviceInfo").GetString() == Environment.MachineName)
            .GetProperty("id").GetInt64();
        Assert.True((await account.RevokeSessionAsync(otherId)).Success);
        Assert.True((await new AccountSecurityClient(api.Url, regToken).GetOverviewAsync()).Unauthorized);
        Assert.True((await account.RevokeOthersAsync()).Success);
        Assert.True((await new AccountSecurityClient(api.Url, other).GetOverviewAsync()).Unauthorized);
        Assert.Single((await account.GetOverviewAsync()).Data!.Value.GetProperty("sessions").EnumerateArray());
    }

    [Fact]
    public async Task Feedback_needs_the_captcha_from_a_guest_and_is_tracked_by_code_or_account()
    {
        await using var api = await StartAsync();
        var feedback = new FeedbackClient(api.Url);
        var files = new[] { new FeedbackClient.Attachment("shot.png", new byte[100]) };

        var captcha = (await feedback.GetCaptchaAsync())!.Value;
        var wrong = await feedback.SubmitAsync(1, "Ali", "a@b.c", "Crash", "It crashes on start.", files, captcha.Id, "x", "", "");
        Assert.False(wrong.Ok);
        Assert.True(wrong.RequiresCaptcha);

        captcha = (await feedback.GetCaptchaAsync())!.Value;
        var sent = await feedback.SubmitAsync(1, "Ali", "a@b.c", "Crash", "It crashes on start.", files,
            captcha.Id, api.Store.CaptchaAnswer(captcha.Id)!, "", "123456789");
        Assert.True(sent.Ok, sent.Error);
        var item = Assert.Single((await feedback.TrackAsync([sent.Code], null))!);
        Assert.Equal((sent.Code, "Bug report", "Crash", ""), (item.Code, item.Kind, item.Subject, item.Reply));

        var token = await SignUpAsync(api, "b@b.c");
        var mine = await feedback.SubmitAsync(2, "", "", "Idea", "Dark mode, please.", [], "", "", token, "");
        Assert.True(mine.Ok, mine.Error);
        Assert.Equal(mine.Code, Assert.Single((await feedback.TrackAsync([], token))!).Code);
    }

    [Fact]
    public async Task Sync_keeps_groups_contacts_and_activity_per_account()
    {
        await using var api = await StartAsync();
        Assert.Null(await new SyncClient(api.Url, "bad-token").GetGroupsAsync());
        var sync = new SyncClient(api.Url, await SignUpAsync(api, "a@b.c"));

        Assert.True(await sync.PushGroupsAsync([new SyncGroup { Id = "g1", Name = "Office" }]));
        Assert.True(await sync.PushContactsAsync([new SyncContact { DeviceId = "123456789", DisplayName = "PC", GroupName = "Office", GroupIds = ["g1"] }]));
        Assert.True(await sync.PushActivityAsync(new SyncActivity { PeerId = "123456789", Direction = "Outgoing", StartedAt = DateTime.UtcNow, DurationSeconds = 5 }));

        var group = Assert.Single((await sync.GetGroupsAsync())!);
        Assert.Equal(("g1", "Office", ""), (group.Id, group.Name, group.ParentId));
        var contact = Assert.Single((await sync.GetContactsAsync())!);
        Assert.Equal(("123456789", "PC", "g1"), (contact.DeviceId, contact.DisplayName, Assert.Single(contact.GroupIds)));
        Assert.Empty((await new SyncClient(api.Url, await SignUpAsync(api, "b@b.c")).GetGroupsAsync())!);
    }

    [Fact]
    public async Task App_config_announcements_and_address_echo_come_from_settings_and_the_connection()
    {
        await using var api = await StartAsync("--Stubs:GoogleClientId=id-1.apps",
            "--Stubs:Announcements:0:Kind=update", "--Stubs:Announcements:0:Text=New version", "--Stubs:Announcements:0:Url=https://example.com/v");

        Assert.Equal("id-1.apps", await new AppConfigClient(api.Url).GetGoogleClientIdAsync());
        Assert.Equal(new AnnouncementItem("update", "New version", "https://example.com/v"), (await AnnouncementFeed.FetchAsync(api.Url))![0]);

        using var nat = new NatSocket();
        nat.Start();
        Assert.Equal(new IPEndPoint(IPAddress.Loopback, nat.LocalPort), await nat.DiscoverViaHttpAsync(api.Url));
    }
}
