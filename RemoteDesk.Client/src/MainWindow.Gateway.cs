/*
 * Connects the client through a local organisational gateway and also runs update checks,
 * automatic reconnection and the server-status display. TryConnectGatewayAsync walks the candidate
 * endpoints in order. For each one it verifies the gateway, then registers using any stored
 * per-gateway credential. It switches the shared _client, _viaGateway and _gatewayPolicy fields
 * over for registration and puts the earlier values back if registration is refused.
 * OnGatewayDiscovered, SwitchToGatewayAsync and the reconnect timer use _routeConnecting and
 * _userWentOffline as shared guards, so attempts do not overlap and stop once the user disconnects
 * on purpose. Settings changes and credential updates are written out through _book.Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using RemoteDesk.Client.Models;
using RemoteDesk.Client.Services;
using RemoteDesk.Shared.Gateway;

namespace RemoteDesk.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true at the first candidate that both passes verification and accepts registration.
    /// It returns false when every candidate fails, or straight away for an empty list. The
    /// 8-second timeout covers only StartAsync, not verification or registration.
    /// </summary>
    async Task<bool> TryConnectGatewayAsync(List<GatewayMode.Candidate> candidates)
    {
        foreach (var cand in candidates)
        {
            var url = $"https://{cand.Host}:{cand.Port}";
            AppLog.Log("GATEWAY", $"اتصال به گیت\u200Cوی {url} ({cand.Source}) ...");
            SetServerUi(false, "اتصال به گیت\u200Cوی ...");
            // The current client is kept so a refused registration can put it back. It is disposed
            // only after the new client has fully succeeded.
            var previous = _client;

            TlsTrust.Unpin(cand.Host);
            // شناسهٔ ماشین را روی اتصال می\u200Cگذاریم.
            var mfp = GatewayMode.MachineFingerprint;
            var headers = new Dictionary<string, string>();
            // The header is added only when a fingerprint exists, so a missing fingerprint sends
            // no header instead of an empty value.
            if (!string.IsNullOrEmpty(mfp)) headers["X-PeldeNor-Machine"] = mfp;
            var client = new RendezvousClient(url, null, headers, true);
            try
            {
                // The token source is disposed as soon as StartAsync finishes, so the later awaits
                // in this attempt run with no timeout.
                using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
                {
                    await client.StartAsync(timeoutCts.Token);
                }
                var (ok, error, policy) = await GatewayMode.VerifyAsync(client, cand.Host);
                // A rejected gateway, or one that returns no policy, is dropped before any shared
                // field changes. Its client is disposed and the next candidate is tried.
                if (!ok || policy is null)
                {
                    AppLog.Log("GATEWAY", $"⛔ گیت\u200Cویِ {url} پذیرفته نشد: {error}");
                    SetStatus($"گیت\u200Cوی پذیرفته نشد: {error}", ok: false);
                    await client.DisposeAsync();
                    continue;
                }

                // حسابِ ذخیره\u200Cشدهٔ همین گیت\u200Cوی (اگر باشد).
                var gwKey = GatewayMode.CredentialKey(policy.GatewayDeviceId);
                _book.Data.GatewayCredentials.TryGetValue(gwKey, out var gwCred);
                var myGwAddr = gwCred?.Address;
                var myGwSecret = gwCred == null ? null : SecretProtector.Unprotect(gwCred.SecretProtected);
                // An empty secret clears the address as well, whether the entry is missing or
                // unprotecting yields nothing. Registration is then sent with neither value, never
                // with an address that lacks its secret.
                if (string.IsNullOrEmpty(myGwSecret)) { myGwAddr = null; myGwSecret = null; }

                var prevViaGateway = _viaGateway;
                var prevPolicy = _gatewayPolicy;
                // The shared fields point at the new client before registration. The old values
                // stay in locals so a refusal can restore them exactly.
                _client = client;
                _viaGateway = true;
                _gatewayPolicy = policy;
                WireClientEvents(client);

                var result = await client.ConnectAndRegisterAsync(
                    myGwAddr, myGwSecret, _book.Data.MyDisplayName, _listener.ActualPort);
                if (!result.Success)
                {
                    AppLog.Log("GATEWAY", $"⛔ گیت\u200Cوی ثبت را نپذیرفت: {result.Error}");
                    _client = previous;
                    _viaGateway = prevViaGateway;
                    _gatewayPolicy = prevPolicy;
                    // The error is shown only when the earlier client is not connected, so a
                    // working internet connection keeps its status line.
                    if (previous?.IsConnected != true) SetStatus($"گیت\u200Cوی: {result.Error}", ok: false);
                    await client.DisposeAsync();
                    continue;
                }
                // The old client is disposed without awaiting. The reference check keeps the live
                // client from being disposed.
                if (previous != null && !ReferenceEquals(previous, client)) _ = previous.DisposeAsync();

                // رمزِ این گیت\u200Cوی را برای اتصال\u200Cهای بعدی نگه می\u200Cداریم.
                SaveGatewayCredential(policy.GatewayDeviceId, result.Id,
                    result.IsNewId && !string.IsNullOrEmpty(result.Secret) ? result.Secret : (myGwSecret ?? ""));
                // GatewayForcedIds follows the latest policy from each gateway: the id is added
                // when Force is 1 and removed otherwise. The book is saved even when the list did
                // not change.
                var wasForced = _book.Data.GatewayForcedIds.Contains(policy.GatewayDeviceId);
                if (policy.Force == 1 && !wasForced) _book.Data.GatewayForcedIds.Add(policy.GatewayDeviceId);
                else if (policy.Force != 1 && wasForced) _book.Data.GatewayForcedIds.Remove(policy.GatewayDeviceId);
                _book.Save();

                _gatewayAddress = result.Id;
                MyIdText.Text = GatewayMode.FormatAddress(result.Id, FormatId);
                MyIdText.Tag = result.Id;
                _discovery.SetIdentity(result.Id, _book.Data.MyDisplayName);
                SetStatus($"متصل از طریقِ گیت\u200Cویِ سازمانی ({cand.Host})", ok: true);
                SetServerUi(true, "وصل (گیت\u200Cوی)");
                AppLog.Log("GATEWAY", $"✅ متصل به گیت\u200Cوی {policy.GatewayDeviceId} — آدرسِ این سیستم: {result.Id} (تأییدِ انفورماتیک: {(policy.ItPolicy == 1 ? "بله" : "خیر")}، مسیرِ اجباری: {(policy.Force == 1 ? "بله" : "خیر")})");
                await ReportLocalAddressesAsync(client, force: true);
                UpdateGatewayStatusText();
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Log("GATEWAY", $"اتصال به گیت\u200Cوی {url} ممکن نشد: {ex.Message}");
                // Fields are rolled back only if the exception came after the switch to the new
                // client. Earlier failures leave them untouched.
                if (ReferenceEquals(_client, client)) { _client = previous; _viaGateway = false; }
                // Disposal can throw on a half-started client, so its error is swallowed and the
                // loop can continue.
                try { await client.DisposeAsync(); } catch { }
            }
        }

        // The offline indicator is shown only if no client is connected, so an existing internet
        // connection still displays as connected.
        if (_client?.IsConnected != true) SetServerUi(false, "قطع");
        UpdateGatewayStatusText();
        return false;
    }

    /// <summary>
    /// Stores or overwrites the credential under the key derived from the gateway id. Nothing is
    /// written when the address or secret is empty, or when protection returns empty, so an
    /// existing entry survives.
    /// </summary>
    void SaveGatewayCredential(string gatewayId, string? address, string? secret)
    {
        if (string.IsNullOrEmpty(address) || string.IsNullOrEmpty(secret)) return;
        var protectedSecret = SecretProtector.Protect(secret);
        if (string.IsNullOrEmpty(protectedSecret)) return;
        _book.Data.GatewayCredentials[GatewayMode.CredentialKey(gatewayId)] = new GatewayCredential
        {
            Address = address,
            SecretProtected = protectedSecret,
            LastUsedUtc = DateTime.UtcNow,
        };
        _book.Save();
    }

    void OnGatewayDiscovered(GatewayMode.Found f)
    {
        // The status text is refreshed for every discovery, even when no connection is attempted.
        UpdateGatewayStatusText();
        // Discovery starts no connection while the user is manually offline, auto-connect is off,
        // or a route attempt is already running.
        if (_userWentOffline || !_book.Data.AutoConnectServer || _routeConnecting) return;

        if (MachineStore.ServerModeBlocksUserHosting) return;

        var connected = _client?.IsConnected ?? false;
        var forced = _book.Data.GatewayForcedIds.Contains(f.GatewayId);

        // The stored integer is cast to the route enum. InternetOnly blocks only the offline
        // connect below; the forced switch does not check the route.
        var route = (GatewayRoutePriority)_book.Data.GatewayRoute;
        if (!connected && route != GatewayRoutePriority.InternetOnly)
        {
            // آنلاین نیستیم و گیت\u200Cوی کشف شده — اتصال.
            AppLog.Log("GATEWAY", "آفلاینیم و گیت\u200Cوی پیدا شد — اتصال ...");
            _ = ConnectToServerAsync();
            return;
        }
        // Only a live internet connection to a gateway that has forced routing triggers a switch.
        // An existing gateway connection is left alone.
        if (connected && !_viaGateway && forced)
        {
            // از طریقِ اینترنت متصلیم ولی سیاستِ سازمان مسیرِ گیت\u200Cوی را اجباری کرده.
            AppLog.Log("GATEWAY", "سیاستِ سازمان مسیرِ گیت\u200Cوی را اجباری کرده — تلاشِ انتقال از اینترنت به گیت\u200Cوی ...");
            _ = SwitchToGatewayAsync();
        }
    }

    /// <summary>انتقالِ اتصال از اینترنت به گیت\u200Cوی (مسیرِ اجباری).</summary>
    async Task SwitchToGatewayAsync()
    {
        // The flag is cleared in finally, so a failed switch cannot block later attempts. A second
        // call made while one is running is dropped, not queued.
        if (_routeConnecting) return;
        _routeConnecting = true;
        try
        {
            var candidates = GatewayMode.Candidates(_book.Data, false);
            await TryConnectGatewayAsync(candidates);
        }
        finally
        {
            _routeConnecting = false;
        }
    }

    // ── اتصال به گیت\u200Cوی سازمانی ──

    void LoadGatewayUi()
    {
        if (GatewayRouteCombo is null) return;
        var route = _book.Data.GatewayRoute;
        
        // There are three route options. Clamping maps out-of-range stored values into 0..2, so 5
        // selects 2 and -1 selects 0.
        var routeCount = 3;
        GatewayRouteCombo.SelectedIndex = Math.Clamp(route, 0, routeCount - 1);
        
        GatewayAddressBox.Text = _book.Data.GatewayManualAddress ?? "";
        UpdateGatewayStatusText();
    }

    async void OnSaveGatewaySettings(object sender, RoutedEventArgs e)
    {
        var routeCount = 3;
        // A SelectedIndex of -1 (nothing selected) clamps to 0.
        _book.Data.GatewayRoute = Math.Clamp(GatewayRouteCombo.SelectedIndex, 0, routeCount - 1);
        
        _book.Data.GatewayManualAddress = GatewayAddressBox.Text.Trim();
        _book.Save();
        AppLog.Log("GATEWAY", $"تنظیماتِ گیت\u200Cوی ذخیره شد: مسیر={_book.Data.GatewayRoute}، آدرسِ دستی={_book.Data.GatewayManualAddress}");
        // After a manual disconnect, saving only refreshes the status and does not reconnect.
        if (_userWentOffline) { UpdateGatewayStatusText(); return; }
        await ConnectToServerAsync();
    }

    /// <summary>
    /// Builds one line for the current route. It adds a policy line when connected through a
    /// gateway that has a policy, then a list of gateways seen on the network, and a warning when a
    /// forced gateway is present.
    /// </summary>
    void UpdateGatewayStatusText()
    {
        if (GatewayStatusText is null) return;
        var lines = new List<string>();
        if (_viaGateway && _client?.IsConnected == true)
        {
            lines.Add("✅ متصل از طریقِ گیت\u200Cوی — آدرسِ این سیستم: " + _gatewayAddress);
            // The property pattern binds p only when the policy is non-null.
            if (_gatewayPolicy is { } p)
                lines.Add("سیاستِ سازمان: "
                    + (p.ItPolicy == 1 ? "تأییدِ انفورماتیک لازم است" : "تأییدِ خودِ شما کافی است")
                    + (p.Force == 1 ? " · مسیرِ گیت\u200Cوی اجباری است" : ""));
        }
        else if (_client?.IsConnected == true)
        {
            lines.Add("مسیرِ فعلی: اینترنت (rendezvous.example).");
        }
        else
        {
            lines.Add("قطع.");
        }
        var cands = GatewayMode.Recent();
        if (cands.Count > 0)
            lines.Add("گیت\u200Cوی در شبکه: " + string.Join("، ", cands.Select(f => f.Name + " (" + f.Host + ")")));
        if (GatewayMode.ForcedGatewayPresent(_book.Data))
            lines.Add("⚠ سیاستِ سازمان مسیرِ گیت\u200Cوی را اجباری کرده؛ انتخابِ بالا تا وقتی در این شبکه هستید اعمال نمی\u200Cشود.");
        GatewayStatusText.Text = string.Join("\n", lines);
    }

    void StartUpdateWatch()
    {
        // نسخهٔ نصب\u200Cشده\u200Cی همین برنامه — از همان اسمبلیِ در حال اجرا خوانده می\u200Cشود، نه هاردکد.
        var asmName = Assembly.GetExecutingAssembly().GetName();
        // An assembly with no version shows as 0.0.0.0.
        var ver = asmName.Version ?? new Version(0, 0, 0, 0);
        AboutCurrentVersionText.Text = $"نسخه\u200Cی نصب\u200Cشده: {ver}";

        // Dispatcher.Invoke runs the handler on the UI thread because it touches controls.
        UpdateChecker.UpdateAvailabilityChanged += v => Dispatcher.Invoke(() => ShowUpdateButton(v));

        // یکبار ۳۰ ثانیه بعد از اجرا، بعد هر ۴ ساعت.
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _updateTimer.Tick += async (_, _) =>
        {
            // The first tick fires 30 seconds after start. The interval becomes 4 hours before the
            // check, so a failed check also waits 4 hours.
            _updateTimer.Interval = TimeSpan.FromHours(4);
            try { await UpdateChecker.PeekAsync(); } catch { /* شبکه در دسترس نیست — همین تایمر، 4 ساعتِ بعد دوباره امتحان می\u200Cکند */ }
        };
        _updateTimer.Start();
    }

    void ShowUpdateButton(Version? v)
    {
        if (UpdateButton == null) return;
        // A null version hides both update buttons. Any other version shows both with its number
        // and writes a log entry on every call.
        if (v is null)
        {
            UpdateButton.Visibility = Visibility.Collapsed;
            AboutInstallUpdateButton.Visibility = Visibility.Collapsed;
            return;
        }
        UpdateButton.Visibility = Visibility.Visible;
        AboutInstallUpdateButton.Visibility = Visibility.Visible;
        AboutInstallUpdateButton.Content = $"نصبِ نسخه\u200Cی {v}";
        UpdateButtonText.Text = $"به\u200Cروزرسانی {v}";
        UpdateButton.ToolTip = $"نسخه\u200Cی {v} موجود است — برای نصب کلیک کنید.";
        AppLog.Log("UPDATE", $"نسخه\u200Cی {v} در دسترس است.");
    }

    /// <summary>
    /// دکمهٔ دستیِ «بررسیِ به\u200Cروزرسانی» (صفحهٔ اصلی و «درباره»).
    /// نتیجه در برچسبِ «درباره» و خطِ وضعیت نمایش داده می\u200Cشود.
    /// </summary>
    async void OnCheckUpdateClick(object sender, RoutedEventArgs e)
    {
        // The flag blocks overlapping manual checks. The buttons and the flag are restored in
        // finally, even if CheckNowAsync throws.
        if (_checkingUpdate) return;
        _checkingUpdate = true;
        CheckUpdateButton.IsEnabled = false;
        AboutCheckUpdateButton.IsEnabled = false;
        AboutCheckUpdateButton.Content = "در حالِ بررسی ...";
        AboutUpdateStatusText.Visibility = Visibility.Collapsed;
        // The ok colour follows the server connection, not the update check.
        SetStatus("در حالِ بررسیِ به\u200Cروزرسانی ...", ok: _client?.IsConnected ?? false);

        try
        {
            var (reachable, found, localVersion) = await UpdateChecker.CheckNowAsync();

            // علامتِ سبزِ «به\u200Cروزرسانی» هم همین وضعیت را هماهنگ نگه می\u200Cدارد.
            ShowUpdateButton(found);

            // There are three outcomes, checked in order: unreachable gives a warning, a found
            // version gives an install prompt, and anything else reports the local version as
            // current. The brush below follows the same order.
            var statusText = !reachable
                ? "بررسی ناموفق بود — اتصالِ اینترنت یا دسترسی به rendezvous.example را بررسی کنید."
                : found is not null
                    ? $"نسخه\u200Cی {found} موجود است — دکمه\u200Cی سبزِ «به\u200Cروزرسانی» را بزنید."
                    : $"آخرین نسخه نصب است ({localVersion}).";

            AboutUpdateStatusText.Text = statusText;
            AboutUpdateStatusText.Visibility = Visibility.Visible;
            AboutUpdateStatusText.Foreground = (Brush)Application.Current.Resources[
                !reachable ? "WarnBrush" : found is not null ? "OnlineBrush" : "MutedBrush"];
            SetStatus(statusText, ok: _client?.IsConnected ?? false);
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
            AboutCheckUpdateButton.IsEnabled = true;
            AboutCheckUpdateButton.Content = "بررسیِ به\u200Cروزرسانی";
            _checkingUpdate = false;
        }
    }

    async void OnUpdateClick(object sender, RoutedEventArgs e)
    {
        UpdateButton.IsEnabled = false;
        UpdateButtonText.Text = "در حالِ بررسی ...";
        try
        {
            // When no update starts, the buttons go back to whatever version is currently known.
            // When it starts, the app exits through ExitForUpdate.
            var ok = await UpdateChecker.CheckAndUpdateAsync();
            if (!ok)
            {
                // به\u200Cروز\u200Cرسانی نرفت — علامتِ سبز را به حالتِ قبلی (هر چه که هست) برمی\u200Cگردانیم.
                ShowUpdateButton(UpdateChecker.AvailableVersion);
            }
            // Started: this instance must exit so the update script can replace it.
            else ((App)Application.Current).ExitForUpdate();
        }
        catch (Exception ex)
        {
            AppLog.Log("UPDATE", "به\u200Cروزرسانی ناموفق: " + ex.Message);
            SetStatus("به\u200Cروزرسانی ناموفق بود — به لاگ نگاه کنید.", ok: _client?.IsConnected ?? false);
            ShowUpdateButton(UpdateChecker.AvailableVersion);
        }
        finally { UpdateButton.IsEnabled = true; }
    }

    // ── حلقهٔ تلاشِ دوبارهٔ خودکار ──

    /// <summary>
    /// اگر کاربر عمداً قطع نکرده و الان آنلاین نیستیم، تلاشِ دوبارهٔ خودکار (با فاصلهٔ فزاینده
    /// تا 60 ثانیه). وقتی اتصال برقرار است، شمارنده و فاصله به حالتِ اول برمی\u200Cگردند.
    /// </summary>
    void StartReconnectLoop()
    {
        // The timer is created only once, so repeated calls do nothing.
        if (_reconnectTimer != null) return;
        _reconnectTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _reconnectTimer.Tick += async (_, _) =>
        {
            if (_userWentOffline) return;
            // A live connection resets the attempt counter and the 5-second interval, so the next
            // outage starts its backoff over.
            if (_client?.IsConnected == true) { _reconnectAttempts = 0; _reconnectTimer.Interval = TimeSpan.FromSeconds(5); return; }
            // Ticks during a route attempt are skipped without counting as attempts.
            if (_routeConnecting) return;
            _reconnectAttempts++;
            // Backoff doubles from 5 seconds with the exponent capped at 4. Attempts 1 to 4 give
            // 5, 10, 20 and 40 seconds. Attempt 5 onward would give 80, which Math.Min caps to 60.
            var delaySec = Math.Min(60, 5 * (int)Math.Pow(2, Math.Min(4, _reconnectAttempts - 1)));
            _reconnectTimer.Interval = TimeSpan.FromSeconds(delaySec);
            AppLog.Log("NET", $"تلاشِ خودکارِ اتصال #{_reconnectAttempts} (فاصله\u200Cی بعدی: {delaySec} ثانیه)");
            // Errors are swallowed so the timer keeps ticking.
            try { await ConnectToServerAsync(); } catch { }
        };
        _reconnectTimer.Start();
    }

    /// <summary>
    /// دکمهٔ «قطع از سرور»: اتصال را می\u200Cبندد و دیگر تلاشِ خودکار هم نمی\u200Cکند.
    /// </summary>
    async void OnDisconnectFromServer(object sender, RoutedEventArgs e)
    {
        // The flag is set first, so the reconnect loop and discovery stop even if StopAsync fails.
        // The server UI shows disconnected on every path.
        _userWentOffline = true;
        if (_client == null) { SetServerUi(false, "قطع"); return; }
        try
        {
            await _client.StopAsync();
            SetStatus("ارتباط با سرور قطع شد؛ کسی نمی\u200Cتواند وصل شود.", ok: false);
        }
        catch (Exception ex)
        {
            SetStatus("خطا در قطع: " + ex.Message, ok: false);
        }
        SetServerUi(false, "قطع");
    }

    /// <summary>
    /// چک\u200Cباکسِ «اتصالِ خودکار به سرور»: فقط همین تنظیم ذخیره می\u200Cشود.
    /// </summary>
    void OnAutoConnectChanged(object sender, RoutedEventArgs e)
    {
        // Changes made while the window is still initialising are ignored, so the initial check
        // state is not written back.
        if (!_uiReady || !IsLoaded) return;
        _book.Data.AutoConnectServer = AutoConnectCheck.IsChecked == true;
        _book.Save();
    }

    void SetServerUi(bool connected, string text)
    {
        ServerStatusText.Text = text;
        // The connected flag picks the online or offline brush from application resources for both
        // status dots.
        ServerStatusDot.Fill = (Brush)Application.Current.Resources[connected ? "OnlineBrush" : "OfflineBrush"];
        HeaderDot.Fill = (Brush)Application.Current.Resources[connected ? "OnlineBrush" : "OfflineBrush"];
        HeaderStatusText.Text = connected ? LocalizationManager.T("L_Online", "آنلاین") : LocalizationManager.T("L_Offline", "آفلاین");
        HeaderStatusText.Foreground = (Brush)Application.Current.Resources[connected ? "TextBrush" : "MutedBrush"];
    }
}
