using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RemoteDesk.Client.Services;

/// <summary>The Google account the user signed in with (OpenID Connect userinfo: sub, email, name).</summary>
public sealed record GoogleUserInfo(string Sub, string? Email, string Name);

/// <summary>
/// Google sign-in for a desktop app: the system browser opens Google's consent page, Google
/// redirects to a one-shot listener on http://127.0.0.1:&lt;free port&gt;/ with an authorization
/// code, which is exchanged (with the PKCE verifier) for an access token that reads the user's
/// id, e-mail and name.
/// </summary>
public sealed class GoogleOAuthClient
{
    private const string AuthEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
    private const string TokenEndpoint = "https://oauth2.googleapis.com/token";
    private const string UserInfoEndpoint = "https://openidconnect.googleapis.com/v1/userinfo";
    private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

    private readonly string _clientId;

    public GoogleOAuthClient(string clientId)
    {
        _clientId = clientId.Trim();
        // The code and the token travel to Google: only a valid certificate chain is accepted.
        TlsTrust.AddStrictHost(new Uri(TokenEndpoint).Host);
        TlsTrust.AddStrictHost(new Uri(UserInfoEndpoint).Host);
    }

    /// <summary>null when the user declines or does not finish within 5 minutes; throws when Google refuses the exchange.</summary>
    public async Task<GoogleUserInfo?> SignInAsync()
    {
        // 32 random bytes give a 43-character base64url verifier, inside the 43–128 length PKCE
        // allows.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        // S256 challenge: base64url of the SHA-256 hash of the verifier's ASCII bytes.
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // 16 bytes give a 22-character state. Only a redirect carrying it is accepted, and other
        // requests get 404.
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));

        // Port 0 lets the system choose a free port. Binding to loopback keeps the listener off
        // the network.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            // The token request below must send this exact string, trailing slash included.
            var redirectUri = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            var url = AuthEndpoint
                + "?client_id=" + Uri.EscapeDataString(_clientId)
                + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                + "&response_type=code"
                + "&scope=" + Uri.EscapeDataString("openid email profile")
                + "&code_challenge=" + challenge
                + "&code_challenge_method=S256"
                + "&state=" + state;
            // Shell execution opens the URL in the user's default browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

            // The five minutes cover the whole wait, across every connection, not each one.
            using var cts = new CancellationTokenSource(SignInTimeout);
            string? code;
            try { code = await ReceiveCodeAsync(listener, state, cts.Token); }
            catch (OperationCanceledException)
            {
                AppLog.Log("AUTH", "ورود با گوگل: مهلتِ پاسخِ مرورگر تمام شد.");
                return null;
            }
            // Null here means Google sent an error or an empty code.
            if (code == null) return null;

            using var http = HttpFactory.Create(TimeSpan.FromSeconds(20));
            using var tokenResp = await http.PostAsync(TokenEndpoint, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["code"] = code,
                ["client_id"] = _clientId,
                ["code_verifier"] = verifier,
                ["grant_type"] = "authorization_code",
                ["redirect_uri"] = redirectUri,
            }));
            // A token reply that is not JSON throws a parse error, not the
            // InvalidOperationException below.
            using var tokenDoc = JsonDocument.Parse(await tokenResp.Content.ReadAsStringAsync());
            if (!tokenResp.IsSuccessStatusCode || !tokenDoc.RootElement.TryGetProperty("access_token", out var at))
            {
                var why = tokenDoc.RootElement.TryGetProperty("error_description", out var d) ? d.GetString()
                    : tokenDoc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
                throw new InvalidOperationException($"گوگل کد را نپذیرفت (کد {(int)tokenResp.StatusCode}): {why}");
            }

            using var req = new HttpRequestMessage(HttpMethod.Get, UserInfoEndpoint);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", at.GetString());
            using var infoResp = await http.SendAsync(req);
            infoResp.EnsureSuccessStatusCode();
            using var info = JsonDocument.Parse(await infoResp.Content.ReadAsStringAsync());
            string? Str(string name) => info.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var sub = Str("sub");
            // A reply without "sub" is treated like a cancelled sign-in.
            if (string.IsNullOrEmpty(sub)) return null;
            var email = Str("email");
            // The display name falls back to the e-mail, then to "".
            return new GoogleUserInfo(sub, email, Str("name") ?? email ?? "");
        }
        finally
        {
            // Runs on every path, including timeout and exceptions, so the port is released.
            listener.Stop();
        }
    }

    /// <summary>
    /// Answers browser requests on the loopback listener until one carries this state: its code,
    /// or null when Google reports an error (e.g. access_denied). Other requests (favicon) get 404.
    /// </summary>
    private static async Task<string?> ReceiveCodeAsync(TcpListener listener, string state, CancellationToken ct)
    {
        while (true)
        {
            using var client = await listener.AcceptTcpClientAsync(ct);
            using var stream = client.GetStream();
            // A browser may open a connection and send nothing on it; it is dropped after 10 s.
            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            readCts.CancelAfter(TimeSpan.FromSeconds(10));
            string target;
            try { target = await ReadRequestTargetAsync(stream, readCts.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { continue; }
            var query = ParseQuery(target);
            if (!query.TryGetValue("state", out var st) || st != state)
            {
                await WriteResponseAsync(stream, "404 Not Found", "", ct);
                continue;
            }
            // An empty code is handled like an error.
            if (query.TryGetValue("code", out var code) && code.Length > 0)
            {
                await WriteResponseAsync(stream, "200 OK", "ورود با گوگل انجام شد. این صفحه را ببندید و به PeldeNor برگردید.", ct);
                return code;
            }
            query.TryGetValue("error", out var error);
            AppLog.Log("AUTH", "ورود با گوگل: " + (error ?? "بدونِ کد"));
            await WriteResponseAsync(stream, "200 OK", "ورود با گوگل لغو شد. این صفحه را ببندید.", ct);
            return null;
        }
    }

    /// <summary>The request target of "GET /?a=b HTTP/1.1"; the rest of the request is read and ignored.</summary>
    private static async Task<string> ReadRequestTargetAsync(NetworkStream stream, CancellationToken ct)
    {
        var buf = new byte[8192];
        var n = 0;
        // Reads until the blank line ending the headers, the end of the stream, or 8192 bytes.
        // Only the first line is used.
        while (n < buf.Length)
        {
            var r = await stream.ReadAsync(buf.AsMemory(n), ct);
            if (r == 0) break;
            n += r;
            if (Encoding.ASCII.GetString(buf, 0, n).Contains("\r\n\r\n")) break;
        }
        var firstLine = Encoding.ASCII.GetString(buf, 0, n).Split("\r\n")[0];
        var parts = firstLine.Split(' ');
        // A malformed request line gives "", which has no state and so gets a 404.
        return parts.Length >= 2 ? parts[1] : "";
    }

    private static Dictionary<string, string> ParseQuery(string target)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var q = target.IndexOf('?');
        if (q < 0) return result;
        foreach (var pair in target[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            // '+' becomes a space before unescaping, so "a+b" gives "a b" and "%2B" stays "+".
            var key = Uri.UnescapeDataString((eq < 0 ? pair : pair[..eq]).Replace('+', ' '));
            var value = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
            // For a repeated key, the last value wins.
            result[key] = value;
        }
        return result;
    }

    private static async Task WriteResponseAsync(NetworkStream stream, string status, string message, CancellationToken ct)
    {
        var body = Encoding.UTF8.GetBytes(
            $"<!DOCTYPE html><html dir=\"rtl\"><head><meta charset=\"utf-8\"><title>PeldeNor</title></head>" +
            $"<body style=\"font-family:Tahoma,sans-serif;text-align:center;margin-top:60px\">{WebUtility.HtmlEncode(message)}</body></html>");
        // Content-Length counts UTF-8 bytes, not characters, since the Persian messages take more
        // than one byte per character. Connection: close matches the single response per
        // connection.
        var head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, ct);
        await stream.WriteAsync(body, ct);
    }

    /// <summary>
    /// Unpadded base64url: '+' becomes '-', '/' becomes '_', and the trailing '=' is removed.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
