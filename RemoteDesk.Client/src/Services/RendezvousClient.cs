using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR.Client;
using RemoteDesk.Client.Models;
using RemoteDesk.Shared;

namespace RemoteDesk.Client.Services;

/// <summary>
/// RendezvousClient با SignalR از طریق WebSocket به سرور همایش وصل می‌شود.
/// </summary>
public sealed class RendezvousClient : IAsyncDisposable
{
    private readonly HubConnection _connection;

    // اطلاعات ثبت‌نامِ نشست، برای ثبتِ مجدد وقتی که اتصال قطع و دوباره برقرار می‌شود.
    private string? _regId;
    /// <summary>
    /// Replaced when the server issues a new id, so every later Register sends the current pair.
    /// </summary>
    private string? _regSecret;
    private int _regListenPort;
    private string _regDisplayName = "";
    /// <summary>
    /// Count of one: at most one re-registration runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _reRegisterGate = new SemaphoreSlim(1, 1);
    // پس از Dispose، دیگر ثبت مجدد انجام نمی‌شود.
    private volatile bool _retired;

    // رویدادهایی که ViewModel به آن‌ها گوش می‌دهد.
    // Action ساده تا پروژه به SignalR یا PresentationFramework وابسته نشود.
    public event Action<IReadOnlyList<PeerInfo>>? PeersUpdated;
    public event Action<ConnectionRequest>? IncomingConnectionRequest;
    public event Action<SessionGrant>? ConnectionAccepted;
    /// <summary>تأیید خودکارِ نشست (رَمزِ دائمیِ درست) — بدون مودال.</summary>
    public event Action<SessionGrant>? SessionAuthorized;
    public event Action<string, string>? ConnectionRejected; // byId, reason
    /// <summary>چالشِ احراز (Nonce) از طرفِ مقابل.</summary>
    public event Action<string, string>? AuthChallengeReceived; // byId, nonce
    public event Action<PunchInfo>? PunchRequested;
    /// <summary>تخصیص رله از سرور.</summary>
    public event Action<RemoteDesk.Shared.Relay.RelayAllocation, bool, string>? RelayAssigned; // alloc, asHost, peerId
    public event Action<string, string, int, int, string, int>? SessionLimitsReceived; // peerId, role, maxQ, maxFps, tier, maxMin
    public event Action<string, string>? ConnectionCancelled; // viewerId, connId
    public event Action<string>? ClientConfigReceived;
    public event Action<string>? StateChanged;
    /// <summary>ثبتِ مجددِ موفق پس از قطع و وصلِ اتصال یا درخواستِ سرور.</summary>
    public event Action<RegisterResult>? ReRegistered;
    /// <summary>سرور خبر داد که این دستگاه دیگر ثبت نیست.</summary>
    public event Action<string, bool, string>? RegistrationLost; // reason, isDuplicate, otherHost

    /// <summary>این کلاینت یک درگاه (Gateway) است — اتصال از مسیرِ شبکۀ داخلی و بدونِ سربرگِ هویتِ دستگاه.</summary>
    public bool IsGateway { get; }
    /// <summary>آدرسِ سرورِ همایش که این اتصال به آن برقرار شده است.</summary>
    public string ServerUrl { get; }

    public RendezvousClient(string serverUrl) : this(serverUrl, null) { }

    /// <summary>شناسۀ سخت‌افزاری: هش ثابتی از GUID ماشین و نام رایانه.</summary>
    public static string DeviceFingerprint
    {
        get
        {
            // Any failure gives "", which the constructor treats as "send no device header".
            try
            {
                string core = MachineIdentity.MachineGuid;
                // With no machine GUID the fingerprint is empty rather than a hash of the prefix
                // and machine name alone. This way machines sharing a name cannot get the same
                // value.
                if (string.IsNullOrEmpty(core))
                    return "";

                // The name is upper-cased so a change in its letter case keeps the fingerprint.
                // The result is 64 lowercase hex characters, since SHA-256 gives 32 bytes.
                string combined = "peldenor-dev-fp|" + core + "|" + Environment.MachineName.ToUpperInvariant();
                return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(combined))).ToLowerInvariant();
            }
            catch { return ""; }
        }
    }

    public RendezvousClient(string serverUrl, ProxySettings? proxy) : this(serverUrl, proxy, null) { }

    /// <summary>
    /// isGateway moves both the HTTP handler and the WebSocket to the LAN route and leaves out the
    /// device header.
    /// </summary>
    public RendezvousClient(string serverUrl, ProxySettings? proxy, IReadOnlyDictionary<string, string>? extraHeaders, bool isGateway = false)
    {
        IsGateway = isGateway;
        ServerUrl = serverUrl;
        _connection = new HubConnectionBuilder()
            .WithUrl(serverUrl.TrimEnd('/') + "/rendezvous", options =>
            {
                options.Headers["X-PeldeNor-Version"] = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "";
                options.Headers["X-PeldeNor-Caps"] = "e2e,cr2,kc";
                // هویتِ دستگاه؛ در حالتِ درگاه ارسال نمی‌شود.
                if (!isGateway)
                {
                    string devFp = DeviceFingerprint;
                    if (devFp.Length > 0)
                        options.Headers["X-PeldeNor-Device"] = devFp;
                }
                // Applied after the fixed headers, so a matching key replaces one of them.
                if (extraHeaders != null)
                    foreach (var kv in extraHeaders) options.Headers[kv.Key] = kv.Value;
                // اگر پراکسی تنظیم شده باشد از آن استفاده می‌شود وگرنه پیش‌فرض سیستم
                options.HttpMessageHandlerFactory = _ =>
                    isGateway ? NetworkRoute.CreateLanHandler() : NetworkRoute.CreateHandler(proxy);
                // The custom factory gets the headers set above through context.Options.Headers,
                // so they go out on the WebSocket handshake as well.
                options.WebSocketFactory = async (context, ct) =>
                    isGateway
                        ? await NetworkRoute.ConnectLanWebSocketAsync(context.Uri, context.Options.Headers, ct)
                        : await NetworkRoute.ConnectWebSocketAsync(context.Uri, context.Options.Headers, ct);
            })
            .WithAutomaticReconnect(new InfiniteRetryPolicy())
            .Build();

        // The strings are the server's method names and differ from some event names, such as
        // AuthChallenge and PunchTo. A rename here must match the server.
        _connection.On<IReadOnlyList<PeerInfo>>("PeersUpdated",
            peers => PeersUpdated?.Invoke(peers));
        _connection.On<ConnectionRequest>("IncomingConnectionRequest",
            req => IncomingConnectionRequest?.Invoke(req));
        _connection.On<SessionGrant>("ConnectionAccepted",
            grant => ConnectionAccepted?.Invoke(grant));
        _connection.On<SessionGrant>("SessionAuthorized",
            grant => SessionAuthorized?.Invoke(grant));
        _connection.On<string, string>("ConnectionRejected",
            (byId, reason) => ConnectionRejected?.Invoke(byId, reason));
        _connection.On<string, string>("AuthChallenge",
            (byId, nonce) => AuthChallengeReceived?.Invoke(byId, nonce));
        _connection.On<PunchInfo>("PunchTo",
            info => PunchRequested?.Invoke(info));
        _connection.On<string>("ClientConfig",
            json => ClientConfigReceived?.Invoke(json));
        _connection.On<string, string>("ConnectionCancelled",
            (viewerId, connId) => ConnectionCancelled?.Invoke(viewerId, connId));
        _connection.On<string, string, int, int, string, int>("SessionLimits",
            (peerId, role, maxQ, maxFps, tier, maxMin) => SessionLimitsReceived?.Invoke(peerId, role, maxQ, maxFps, tier, maxMin));
        _connection.On<RemoteDesk.Shared.Relay.RelayAllocation, bool, string>("RelayAssigned",
            (alloc, asHost, peerId) => RelayAssigned?.Invoke(alloc, asHost, peerId));
        // سرور خبر می‌دهد که این دستگاه دیگر ثبت نیست.
        _connection.On<string>("RegistrationLost",
            async reason => await OnRegistrationLostAsync(reason));

        _connection.Reconnecting += _ =>
        {
            StateChanged?.Invoke("در حال اتصال مجدد ...");
            AppLog.Log("HUB", "اتصال قطع شد — تلاشِ مجدد آغاز شد.");
            return Task.CompletedTask;
        };

        _connection.Reconnected += async _ =>
        {
            // A reconnect that finishes after DisposeAsync is stopped at once and never
            // re-registered.
            if (_retired) { try { await _connection.StopAsync(); } catch { } return; }
            AppLog.Log("HUB", "اتصالِ مجدد برقرار شد — ثبتِ مجدد در سرور ...");
            StateChanged?.Invoke("دوباره متصل شد — ثبتِ مجدد ...");
            // After a reconnect the server sees a new connection, so Register must be sent again.
            // Until it succeeds, incoming connections do not work, as the status text below says.
            await ReRegisterWithRetryAsync("اتصالِ مجدد");
        };

        _connection.Closed += _ =>
        {
            StateChanged?.Invoke("اتصال قطع شد.");
            AppLog.Log("HUB", "اتصال کاملاً بسته شد.");
            return Task.CompletedTask;
        };
    }

    public bool IsConnected => _connection.State == HubConnectionState.Connected;

    /// <summary>لغوِ درخواستِ اتصالِ در جریان.</summary>
    public async Task CancelConnectionAsync(string targetId)
    {
        // Skipped when not connected or when there is no target; call errors are ignored.
        if (_connection.State != HubConnectionState.Connected || string.IsNullOrEmpty(targetId)) return;
        try { await _connection.InvokeAsync("CancelConnection", targetId); } catch { }
    }

    /// <summary>خبر دادن تلاش‌های ناموفق پی‌درپی از یک IP به سرور.</summary>
    public async Task ReportAbuseAsync(string attackerIp, string kind)
    {
        if (_connection.State != HubConnectionState.Connected) return;
        try { await _connection.InvokeAsync("ReportAbuse", attackerIp, kind); } catch { }
    }

    /// <summary>گزارش پایان جلسه با طول مدت و نوعِ انتقال به سرور.</summary>
    public async Task ReportSessionEndedAsync(string peerId, string role, string transport, int seconds)
    {
        if (_connection.State != HubConnectionState.Connected) return;
        try
        {
            await _connection.InvokeAsync("ReportSessionEnded",
                peerId ?? "", role, transport ?? "", Math.Max(0, seconds));
        }
        catch (Exception ex) { AppLog.Log("USAGE", "گزارشِ پایانِ جلسه ارسال نشد: " + ex.Message); }
    }

    public async Task<RegisterResult> ConnectAndRegisterAsync(string? existingId, string? mySecret, string displayName, int listenPort)
    {
        // Stored before connecting. A later reconnect then re-registers with these values even if
        // the first Register below throws.
        _regId = existingId;
        _regSecret = mySecret;
        _regDisplayName = displayName;
        _regListenPort = listenPort;

        // Starts only from Disconnected; in any other state Register is sent on the existing
        // connection.
        if (_connection.State == HubConnectionState.Disconnected)
            await _connection.StartAsync();

        StateChanged?.Invoke("متصل به سرور.");

        var result = await _connection.InvokeAsync<RegisterResult>("Register",
            existingId, mySecret, displayName, listenPort);
        // A server-issued id replaces the stored one. Re-registration then keeps the new identity
        // instead of sending the id the caller passed in.
        if (result.IsNewId && !string.IsNullOrEmpty(result.Id))
        {
            _regId = result.Id;
            _regSecret = result.Secret;
        }
        if (result.Success)
            _ = FetchClientConfigAsync();
        return result;
    }

    private async Task FetchClientConfigAsync()
    {
        try
        {
            var json = await _connection.InvokeAsync<string>("GetClientConfig");
            // A blank config is not passed on.
            if (!string.IsNullOrWhiteSpace(json)) ClientConfigReceived?.Invoke(json);
        }
        catch { /* سرورهای قدیمی */ }
    }

    public Task<PeerLookupResult> LookupPeerAsync(string peerId)
        => _connection.InvokeAsync<PeerLookupResult>("LookupPeer", peerId);

    /// <summary>passwordHash null = consent only (the target asks its user).</summary>
    public Task RequestConnectionAsync(string targetId, string? passwordHash = null)
        => _connection.InvokeAsync("RequestConnection", targetId, passwordHash);

    public Task SendAuthChallengeAsync(string requesterConnectionId, string nonce)
        => _connection.InvokeAsync("SendAuthChallenge", requesterConnectionId, nonce);

    public Task RespondToConnectionAsync(string requesterConnectionId, bool accept)
        => _connection.InvokeAsync("RespondToConnection", requesterConnectionId, accept);

    /// <summary>گزارش نشانیِ عمومیِ دیده‌شده به سرور.</summary>
    public Task UpdatePublicEndpointAsync(string ip, int port)
        => _connection.InvokeAsync("UpdatePublicEndpoint", ip, port);

    /// <summary>گزارش یک IP داخلی به سرور.</summary>
    public Task UpdateLocalEndpointAsync(string ip)
        => _connection.InvokeAsync("UpdateLocalEndpoint", ip);

    public Task UpdateLocalEndpointsAsync(IReadOnlyList<string> ips)
        => _connection.InvokeAsync("UpdateLocalEndpoints", ips);

    public Task RequestPunchAsync(string targetId)
        => _connection.InvokeAsync("RequestPunch", targetId);

    public Task RequestRelayAsync(string targetId)
        => _connection.InvokeAsync("RequestRelay", targetId);

    public Task ReportRelayFailureAsync(int relayId)
        => _connection.InvokeAsync("ReportRelayFailure", relayId);

    public async Task StartAsync(CancellationToken ct = default)
    {
        if (_connection.State == HubConnectionState.Disconnected)
        {
            await _connection.StartAsync(ct);
        }
    }

    /// <summary>دریافتِ آخرین سیاست (مجوز/دسترسی) از سرور برای گیت‌وی.</summary>
    public Task<string> GetGatewayPolicyAsync()
    {
        return _connection.InvokeAsync<string>("GetGatewayPolicy");
    }

    /// <summary>فهرستِ متصلان به یک درگاه؛ در صورتِ خطا null.</summary>
    public async Task<RemoteDesk.Shared.Gateway.GatewayClientList?> GetGatewayClientsAsync(string gatewayId)
    {
        try { return await _connection.InvokeAsync<RemoteDesk.Shared.Gateway.GatewayClientList>("GetGatewayClients", gatewayId); }
        catch { return null; }
    }

    /// <summary>درخواستِ «فقط استعلام» از فهرستِ متصلان به یک درگاه — بدونِ اتصالِ جلسه.</summary>
    public async Task<RemoteDesk.Shared.Gateway.GatewayClientList?> QueryGatewayAccessAsync(string gatewayId, int ext, string credential)
    {
        try { return await _connection.InvokeAsync<RemoteDesk.Shared.Gateway.GatewayClientList>("QueryGatewayAccess", gatewayId, ext, credential); }
        catch { return null; }
    }

    public Task StopAsync()
    {
        return _connection.StopAsync();
    }

    /// <summary>
    /// _retired is set before disposing. Reconnected or RegistrationLost handlers that fire during
    /// teardown then stop instead of registering again.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _retired = true;
        await _connection.DisposeAsync();
    }

    /// <summary>ثبتِ مجدد با تأخیرِ تدریجی (فوری → ۵ → ۱۵ → ۳۰ ثانیه)؛ قفلِ همزمانی
    /// نمی‌گذارد چند ثبتِ مجدد روی هم بیفتند.
    /// موفقیت ⇒ رویدادِ ReRegistered.</summary>
    private async Task<bool> ReRegisterWithRetryAsync(string why)
    {
        if (_retired) return false;
        // WaitAsync(0) does not wait. If a re-registration is already running, for example after a
        // reconnect and a server request close together, this call returns false at once instead
        // of queueing a second Register.
        if (!await _reRegisterGate.WaitAsync(0)) return false; // یک نفر دارد ثبت می‌کند
        try
        {
            // One attempt per entry, after waits of 0, 5, 15 and 30 seconds. That gives four tries
            // over about 50 seconds of waiting.
            int[] delaysSec = { 0, 5, 15, 30 };
            for (int i = 0; i < delaysSec.Length; i++)
            {
                if (delaysSec[i] > 0)
                    try { await Task.Delay(TimeSpan.FromSeconds(delaysSec[i])); } catch { }
                // Checked after every wait. A dispose or a new drop during the delay ends the
                // loop, and the next Reconnected starts it again.
                if (_retired || _connection.State != HubConnectionState.Connected) return false;
                try
                {
                    var result = await _connection.InvokeAsync<RegisterResult>(
                        "Register", _regId, _regSecret,
                        _regDisplayName, _regListenPort);
                    // A rejection from the server is final. Only exceptions lead to the next
                    // attempt.
                    if (!result.Success)
                    {
                        AppLog.Log("HUB", $"⚠️ ثبتِ مجدد ({why}) رد شد: {result.Error}");
                        StateChanged?.Invoke($"متصل ولی ثبت‌نشده — {result.Error}");
                        return false;
                    }
                    if (result.IsNewId && !string.IsNullOrEmpty(result.Id))
                    { _regId = result.Id; _regSecret = result.Secret;
                      AppLog.Log("HUB", "سرور شناسه‌ی جدید داد: " + result.Id); }
                    AppLog.Log("HUB", "ثبتِ مجدد (" + why + ") موفق بود.");
                    StateChanged?.Invoke("دوباره متصل شد.");
                    ReRegistered?.Invoke(result);
                    return true;
                }
                catch (Exception ex)
                {
                    AppLog.Log("HUB", $"⚠️ ثبتِ مجدد ({why}) — تلاشِ {i + 1} شکست خورد: {ex.Message}");
                    StateChanged?.Invoke("متصل ولی ثبت‌نشده — اتصالِ ورودی کار نمی‌کند. تلاشِ دوباره ...");
                }
            }
            return false;
        }
        finally { _reRegisterGate.Release(); }
    }

    /// <summary>سرور خبر داد که این دستگاه دیگر ثبت نیست. اگر همین شناسه روی سیستمِ
    /// دیگری ثبت شده باشد فقط خبر داده می‌شود؛ وگرنه دوباره ثبت می‌شود.</summary>
    private async Task OnRegistrationLostAsync(string reason)
    {
        reason ??= "";
        if (_retired) return;

        // Reason is "duplicate", optionally followed by "|" and the other host. For example,
        // "duplicate|PC2" gives otherHost "PC2".
        if (reason.StartsWith("duplicate", StringComparison.OrdinalIgnoreCase))
        {
            // Everything after the first '|' is taken as the host, including any further '|'.
            string otherHost = reason.Contains('|') ? reason.Substring(reason.IndexOf('|') + 1) : "";
            AppLog.Log("HUB", $"⚠️ همین شناسه ({_regId}) از سیستمِ دیگری ({otherHost}) هم ثبت شد — اتصال‌های ورودی از این پس به آن‌جا می‌رود. "
                + "(دو سیستم با یک شناسه: نصبِ کپی‌شده یا کلونِ ماشینِ مجازی.)");
            StateChanged?.Invoke("⚠ این شناسه هم‌زمان روی سیستمِ دیگری (" + otherHost + ") باز است — این سیستم درخواستِ اتصال دریافت نمی‌کند.");
            RegistrationLost?.Invoke(reason, true, otherHost);
            // A duplicate is only reported; no re-registration is attempted for it.
            return;
        }

        AppLog.Log("HUB", "⚠️ سرور می‌گوید این برنامه ثبت نیست — ثبتِ دوباره ...");
        await ReRegisterWithRetryAsync("درخواستِ سرور");
        // Raised after the retries end, whether re-registration succeeded or not.
        RegistrationLost?.Invoke(reason, false, "");
    }
}
