// Stand-in for PeldeNor's account security API (not the real service): /api/account, Bearer token.
using OtpNet;
using QRCoder;

namespace RemoteDesk.Stubs;

/// <summary>
/// Overview, password and username changes, two-factor sign-in (TOTP per RFC 6238 with recovery
/// codes) and sign-in sessions of the signed-in account. Answers {success, message, data};
/// 401 without a valid token.
/// </summary>
internal static class AccountApi
{
    internal sealed record Envelope(bool Success, string Message, object? Data = null);

    internal sealed record PasswordRequest(string? CurrentPassword, string? NewPassword);
    internal sealed record UsernameRequest(string? NewUsername, string? Password);
    internal sealed record CodeRequest(string? Code, string? Password);
    internal sealed record RevokeRequest(long Id);

    private static IResult Ok(string message, object? data = null) => Results.Json(new Envelope(true, message, data));
    private static IResult Fail(string message) => Results.Json(new Envelope(false, message), statusCode: 400);

    public static void MapAccountApi(this WebApplication app)
    {
        app.MapGet("/api/account/security", (ApiStore store, HttpContext ctx) => store.WithSession(ctx, (u, current) => Ok("", new
        {
            username = u.Username,
            mobile = u.Mobile ?? "",
            twoFactorEnabled = u.TotpSecret != null,
            recoveryCodesLeft = u.RecoveryCodes.Count,
            sessions = store.Sessions.Values.Where(s => s.UserId == u.Id).OrderByDescending(s => s.LastUsedAt)
                .Select(s => new { id = s.Id, current = s == current, deviceInfo = s.DeviceInfo, lastUsedAt = s.LastUsedAt, createdAt = s.CreatedAt })
                .ToList(),
            recentLogins = u.Logins.AsEnumerable().Reverse()
                .Select(l => new { success = l.Success, createdAt = l.CreatedAt, ip = l.Ip, reason = l.Reason })
                .ToList(),
        })));

        app.MapPost("/api/account/change-password", (PasswordRequest r, ApiStore store, HttpContext ctx) => store.WithUser(ctx, u =>
        {
            if (!u.CheckPassword(r.CurrentPassword)) return Fail("The current password is wrong.");
            if ((r.NewPassword ?? "").Length < 6) return Fail("The new password must be at least 6 characters.");
            u.SetPassword(r.NewPassword!);
            return Ok("Password changed.");
        }));

        app.MapPost("/api/account/change-username", (UsernameRequest r, ApiStore store, HttpContext ctx) => store.WithUser(ctx, u =>
        {
            var name = r.NewUsername?.Trim() ?? "";
            if (!u.CheckPassword(r.Password)) return Fail("The password is wrong.");
            if (name.Length == 0) return Fail("Enter the new username.");
            if (store.FindUser(name) is { } other && other != u) return Fail("This username is taken.");
            u.Username = name;
            return Ok("Username changed.");
        }));

        app.MapPost("/api/account/2fa/setup", (ApiStore store, HttpContext ctx) => store.WithUser(ctx, u =>
        {
            if (u.TotpSecret != null) return Fail("Two-step sign-in is already on.");
            u.PendingTotpSecret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
            var uri = new OtpUri(OtpType.Totp, u.PendingTotpSecret, u.Username, "PeldeNor").ToString();
            var png = PngByteQRCodeHelper.GetQRCode(uri, QRCodeGenerator.ECCLevel.M, 6);
            return Ok("Scan the code with your authenticator app, then enter the code it shows.",
                new { secret = u.PendingTotpSecret, qrPng = Convert.ToBase64String(png) });
        }));

        app.MapPost("/api/account/2fa/enable", (CodeRequest r, ApiStore store, HttpContext ctx) => store.WithUser(ctx, u =>
        {
            if (u.TotpSecret != null) return Fail("Two-step sign-in is already on.");
            if (u.PendingTotpSecret == null) return Fail("Start the setup first.");
            if (!ApiStore.CheckTotp(u.PendingTotpSecret, r.Code)) return Fail("The code is wrong.");
            u.TotpSecret = u.PendingTotpSecret;
            u.PendingTotpSecret = null;
            return Ok("Two-step sign-in is on. Keep the recovery codes somewhere safe.", new { recoveryCodes = ApiStore.NewRecoveryCodes(u) });
        }));

        app.MapPost("/api/account/2fa/disable", (CodeRequest r, ApiStore store, HttpContext ctx) => store.WithUser(ctx, u =>
        {
            if (u.TotpSecret == null) return Fail("Two-step sign-in is off.");
            if (!u.CheckPassword(r.Password)) return Fail("The password is wrong.");
            if (!ApiStore.CheckSecondFactor(u, r.Code)) return Fail("The code is wrong.");
            u.TotpSecret = null;
            u.RecoveryCodes.Clear();
            return Ok("Two-step sign-in is off.");
        }));

        app.MapPost("/api/account/2fa/recovery-codes", (CodeRequest r, ApiStore store, HttpContext ctx) => store.WithUser(ctx, u =>
        {
            if (u.TotpSecret == null) return Fail("Two-step sign-in is off.");
            if (!ApiStore.CheckSecondFactor(u, r.Code)) return Fail("The code is wrong.");
            return Ok("New recovery codes made; the old ones no longer work.", new { recoveryCodes = ApiStore.NewRecoveryCodes(u) });
        }));

        app.MapPost("/api/account/sessions/revoke", (RevokeRequest r, ApiStore store, HttpContext ctx) => store.WithUser(ctx, u =>
        {
            var s = store.Sessions.Values.FirstOrDefault(x => x.Id == r.Id && x.UserId == u.Id);
            if (s == null) return Fail("No such session.");
            store.Sessions.Remove(s.Token);
            return Ok("The session was signed out.");
        }));

        app.MapPost("/api/account/sessions/revoke-others", (ApiStore store, HttpContext ctx) => store.WithSession(ctx, (u, current) =>
        {
            foreach (var s in store.Sessions.Values.Where(x => x.UserId == u.Id && x != current).ToList())
                store.Sessions.Remove(s.Token);
            return Ok("Every other session was signed out.");
        }));
    }
}
