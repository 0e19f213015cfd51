// Stand-in for PeldeNor's sign-in API (not the real service): /api/auth and the device links of an account.
namespace RemoteDesk.Stubs;

/// <summary>
/// Register, verify by code, sign in (captcha after repeated failures, then a lock; second factor
/// for accounts with 2FA), Google sign-in, sign-out, and linking this device's id to the account.
/// Every /api/auth POST answers an AuthResult, whatever the status.
/// </summary>
internal static class AuthApi
{
    private static readonly TimeSpan TwoFactorWindow = TimeSpan.FromMinutes(5);

    internal sealed record AuthResult(bool Success, string Message, string Token = "", int UserId = 0,
        bool CaptchaRequired = false, int LockedSeconds = 0, bool TwoFactorRequired = false, string TwoFactorToken = "");

    internal sealed record RegisterRequest(string? Username, string? Mobile, string? Email, string? Password,
        string? FirstName, string? LastName, string? DeviceName);
    internal sealed record LoginRequest(string? Identifier, string? Password, string? CaptchaId, string? CaptchaAnswer);
    internal sealed record TwoFactorRequest(string? TwoFactorToken, string? Code);
    internal sealed record CodeRequest(string? Target, string? Kind, string? Code);
    internal sealed record GoogleRequest(string? GoogleId, string? Email, string? Name);
    internal sealed record DeviceRequest(string? DeviceId, string? Secret);

    private static IResult Fail(string message, int status = 400) => Results.Json(new AuthResult(false, message), statusCode: status);

    private static IResult SignedIn(ApiStore store, User u, string deviceInfo, string message = "") =>
        Results.Json(new AuthResult(true, message, store.NewSession(u, deviceInfo).Token, u.Id));

    /// <summary>The device name the client sent, else what the request tells of it.</summary>
    private static string DeviceInfo(HttpContext ctx, string? name = null)
    {
        if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
        var ua = ctx.Request.Headers.UserAgent.ToString();
        return (ua.Length > 0 ? ua : "Unknown device") + " · " + ctx.Connection.RemoteIpAddress;
    }

    public static void MapAuthApi(this WebApplication app)
    {
        app.MapGet("/api/auth/captcha", (ApiStore store) =>
        {
            lock (store)
            {
                var (id, png) = store.NewCaptcha();
                return Results.Json(new { id, image = Convert.ToBase64String(png) });
            }
        });

        app.MapPost("/api/auth/register", (RegisterRequest r, ApiStore store, HttpContext ctx) =>
        {
            var username = r.Username?.Trim() ?? "";
            var mobile = string.IsNullOrWhiteSpace(r.Mobile) ? null : r.Mobile.Trim();
            var email = string.IsNullOrWhiteSpace(r.Email) ? null : r.Email.Trim();
            if (username.Length == 0) return Fail("Username is required.");
            if ((mobile == null) == (email == null)) return Fail("Give either a mobile number or an e-mail address.");
            if (email != null && !email.Contains('@')) return Fail("The e-mail address is not valid.");
            if ((r.Password ?? "").Length < 6) return Fail("The password must be at least 6 characters.");
            lock (store)
            {
                if (store.FindUser(username) != null || store.FindUser(mobile) != null || store.FindUser(email) != null)
                    return Fail("This username, mobile or e-mail is already registered.", 409);
                var u = new User(store.Users.Count + 1, username)
                {
                    Mobile = mobile, Email = email, FirstName = r.FirstName?.Trim() ?? "", LastName = r.LastName?.Trim() ?? ""
                };
                u.SetPassword(r.Password!);
                store.Users.Add(u);
                store.SendCode((mobile ?? email)!);
                return SignedIn(store, u, DeviceInfo(ctx, r.DeviceName), "Account created; a verification code was sent.");
            }
        });

        app.MapPost("/api/auth/send-code", (CodeRequest r, ApiStore store) =>
        {
            lock (store)
            {
                if (UserOfTarget(store, r) is not { } u) return Fail("No account has this " + (r.Kind ?? "address") + ".", 404);
                if (u.Verified) return Fail("This account is already verified.");
                store.SendCode(r.Target!.Trim());
                return Results.Json(new AuthResult(true, "A new code was sent.", UserId: u.Id));
            }
        });

        app.MapPost("/api/auth/verify-code", (CodeRequest r, ApiStore store) =>
        {
            lock (store)
            {
                if (UserOfTarget(store, r) is not { } u || !store.TakeCode(r.Target!.Trim(), r.Code))
                    return Fail("The code is wrong or has expired.");
                u.Verified = true;
                return Results.Json(new AuthResult(true, "Account verified.", UserId: u.Id));
            }
        });

        app.MapPost("/api/auth/login", (LoginRequest r, ApiStore store, HttpContext ctx) =>
        {
            var id = r.Identifier?.Trim() ?? "";
            var s = store.Settings;
            lock (store)
            {
                if (!store.LoginFailures.TryGetValue(id, out var f)) store.LoginFailures[id] = f = new Failures();
                var now = DateTime.UtcNow;
                if (f.LockedUntil > now)
                {
                    var left = (int)Math.Ceiling((f.LockedUntil - now).TotalSeconds);
                    return Results.Json(new AuthResult(false, $"Too many failed attempts; try again in {left} seconds.", LockedSeconds: left), statusCode: 429);
                }
                var user = store.FindUser(id);
                if (f.Count >= s.LoginCaptchaAfterFailures && !store.TakeCaptcha(r.CaptchaId, r.CaptchaAnswer))
                {
                    var msg = string.IsNullOrEmpty(r.CaptchaId) ? "Enter the code shown in the picture." : "The picture code is wrong.";
                    if (user != null) ApiStore.RecordLogin(user, ctx, false, "captcha");
                    return Results.Json(new AuthResult(false, msg, CaptchaRequired: true), statusCode: 401);
                }
                if (user == null || !user.CheckPassword(r.Password))
                {
                    if (user != null) ApiStore.RecordLogin(user, ctx, false, "wrong password");
                    if (++f.Count >= s.LoginLockAfterFailures)
                    {
                        f.Count = 0;
                        f.LockedUntil = now.AddSeconds(s.LoginLockSeconds);
                        return Results.Json(new AuthResult(false, $"Too many failed attempts; try again in {s.LoginLockSeconds} seconds.",
                            LockedSeconds: s.LoginLockSeconds), statusCode: 429);
                    }
                    return Results.Json(new AuthResult(false, "Wrong username or password.",
                        CaptchaRequired: f.Count >= s.LoginCaptchaAfterFailures), statusCode: 401);
                }
                store.LoginFailures.Remove(id);
                return PasswordAccepted(store, user, ctx, DeviceInfo(ctx));
            }
        });

        app.MapPost("/api/auth/login-2fa", (TwoFactorRequest r, ApiStore store, HttpContext ctx) =>
        {
            lock (store)
            {
                if (r.TwoFactorToken == null || !store.PendingTwoFactor.TryGetValue(r.TwoFactorToken, out var p) || p.Expires < DateTime.UtcNow)
                    return Fail("The sign-in has expired; sign in again.", 401);
                var u = store.Users.First(x => x.Id == p.UserId);
                if (!ApiStore.CheckSecondFactor(u, r.Code))
                {
                    ApiStore.RecordLogin(u, ctx, false, "wrong 2FA code");
                    return Fail("The code is wrong.", 401);
                }
                store.PendingTwoFactor.Remove(r.TwoFactorToken);
                ApiStore.RecordLogin(u, ctx, true, "password + 2FA");
                return SignedIn(store, u, p.DeviceInfo);
            }
        });

        // The client sends what Google told it; this stand-in takes it as it is.
        app.MapPost("/api/auth/google", (GoogleRequest r, ApiStore store, HttpContext ctx) =>
        {
            if (string.IsNullOrWhiteSpace(r.GoogleId) || string.IsNullOrWhiteSpace(r.Email)) return Fail("Google gave no account.");
            lock (store)
            {
                var u = store.Users.FirstOrDefault(x => x.GoogleId == r.GoogleId) ?? store.FindUser(r.Email);
                if (u == null)
                {
                    u = new User(store.Users.Count + 1, r.Email.Trim()) { Email = r.Email.Trim(), FirstName = r.Name?.Trim() ?? "", Verified = true };
                    store.Users.Add(u);
                }
                u.GoogleId = r.GoogleId;
                return PasswordAccepted(store, u, ctx, DeviceInfo(ctx), "Google");
            }
        });

        app.MapPost("/api/auth/logout", (ApiStore store, HttpContext ctx) => store.WithSession(ctx, (_, s) =>
        {
            store.Sessions.Remove(s.Token);
            return Results.Json(new AuthResult(true, "Signed out."));
        }));

        app.MapPost("/api/account/link-device", (DeviceRequest r, ApiStore store, HttpContext ctx) => store.WithUser(ctx, u =>
        {
            if (string.IsNullOrWhiteSpace(r.DeviceId) || string.IsNullOrWhiteSpace(r.Secret)) return Results.BadRequest();
            u.Devices[r.DeviceId] = r.Secret;
            store.Log("Device {Device} linked to {User}", r.DeviceId, u.Username);
            return Results.Ok();
        }));

        app.MapPost("/api/account/unlink-device", (DeviceRequest r, ApiStore store, HttpContext ctx) => store.WithUser(ctx, u =>
            r.DeviceId != null && u.Devices.TryGetValue(r.DeviceId, out var secret) && secret == r.Secret && u.Devices.Remove(r.DeviceId)
                ? Results.Ok()
                : Results.NotFound()));
    }

    /// <summary>The account of a verification target of the given kind ("mobile" or "email").</summary>
    private static User? UserOfTarget(ApiStore store, CodeRequest r)
    {
        var target = r.Target?.Trim();
        return r.Kind switch
        {
            "mobile" => store.Users.FirstOrDefault(u => ApiStore.Same(u.Mobile, target)),
            "email" => store.Users.FirstOrDefault(u => ApiStore.Same(u.Email, target)),
            _ => null
        };
    }

    /// <summary>First factor done: a session, or a two-factor token for accounts with 2FA.</summary>
    private static IResult PasswordAccepted(ApiStore store, User u, HttpContext ctx, string deviceInfo, string how = "password")
    {
        if (u.TotpSecret != null)
        {
            var token = ApiStore.RandomToken();
            store.PendingTwoFactor[token] = new PendingSignIn(u.Id, deviceInfo, DateTime.UtcNow + TwoFactorWindow);
            return Results.Json(new AuthResult(false, "Enter the code from your authenticator app.", TwoFactorRequired: true, TwoFactorToken: token));
        }
        ApiStore.RecordLogin(u, ctx, true, how);
        return SignedIn(store, u, deviceInfo);
    }
}
