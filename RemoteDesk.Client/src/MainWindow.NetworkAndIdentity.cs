/*
 * Keeps the main window's network settings, local address display, identity and access settings in
 * step with the stores behind them. RefreshLocalIpDisplay fills the IP label and can hand off to
 * ReportLocalAddressesAsync, which skips the server when the address set is unchanged since the
 * last report (_lastReportedLocalIps). ApplyMachineIdentity chooses at startup between a
 * machine-wide identity and the account's own. PersistIdentity and ResetIdentityAndReconnectAsync
 * later write or wipe whichever store is active. The _serverModeUiUpdating flag lets
 * RefreshUnattendedUi set the server-mode checkbox without OnServerModeChanged treating that as a
 * user change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RemoteDesk.Client.Models;
using RemoteDesk.Client.Services;
using RemoteDesk.Client.Session;
using WpfMessageBox = System.Windows.MessageBox;
using WpfApplication = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
namespace RemoteDesk.Client
{
    public partial class MainWindow
    {
        private void RefreshLocalIpDisplay(bool report)
        {
            if (LocalIpText == null) return;
            var all = NetworkInfo.GetAllLocalIPv4();
            var primary = NetworkInfo.GetPrimaryIPv4();
            var primaryText = primary?.ToString() ?? "—";
            // With no primary address every entry counts as extra, so the label reads "—  (+N)".
            var extra = all.Count(a => primary == null || !a.Ip.Equals(primary));
            LocalIpText.Tag = primary?.ToString(); // IP ِ اصلی برای کپی
            LocalIpText.Text = extra > 0 ? $"{primaryText}  (+{extra})" : primaryText;
            LocalIpText.ToolTip = BuildLocalIpTooltip(primary, all);

            if (report)
            {
                // _client is read once so the connection check and the report use the same
                // instance.
                var c = _client;
                // force is false, so an unchanged address set is not sent again.
                if (c != null && c.IsConnected) _ = ReportLocalAddressesAsync(c, force: false);
            }
        }

        /// <summary>
        /// Builds one line per address, with a star for the primary and a bullet for the rest. The
        /// label is chosen in this order: primary, then VPN, then no gateway, else none. An empty
        /// list returns only the hint string.
        /// </summary>
        private static string BuildLocalIpTooltip(System.Net.IPAddress? primary, List<LocalAddress> all)
        {
            if (all.Count == 0) return "هیچ IP ِ فعالی پیدا نشد (کابل/وای‌فای وصل نیست؟)";
            var sb = new System.Text.StringBuilder("IPهای فعالِ این سیستم:");
            foreach (var a in all)
            {
                var isPrimary = primary != null && a.Ip.Equals(primary);
                var label = isPrimary ? " — اصلی (مسیرِ اینترنت)"
                    : a.IsVpn ? " — VPN"
                    : !a.HasGateway ? " — فقط شبکه‌ی داخلی"
                    : "";
                // The U+200E left-to-right marks around the IP keep its digits and dots in order
                // inside the right-to-left text.
                sb.Append('\n').Append(isPrimary ? "★ " : "• ").Append('\u200E').Append(a.Ip).Append('\u200E')
                    .Append("  (").Append(a.Adapter).Append(')').Append(label);
            }
            sb.Append("\n\nکلیک: کپیِ IP ِ اصلی");
            return sb.ToString();
        }

        private async Task ReportLocalAddressesAsync(RendezvousClient client, bool force)
        {
            var primary = NetworkInfo.GetLocalIPv4();
            var all = NetworkInfo.GetAllLocalIPv4().Select(a => a.Ip.ToString()).ToList();
            var sig = primary + "|" + string.Join(",", all);
            if (!force && sig == _lastReportedLocalIps) return; // تغییری نیست
            // The signature is stored before sending, so a failed send is not repeated for the
            // same set unless force is passed.
            _lastReportedLocalIps = sig;
            // The two updates run in separate try blocks, so a failure in the first does not stop
            // the second; both failures are swallowed silently.
            try { await client.UpdateLocalEndpointAsync(primary); }
            catch { }
            try { await client.UpdateLocalEndpointsAsync(all); }
            catch { }
            AppLog.Log("NET", "IP ِ محلی به سرور گزارش شد: " + primary + (all.Count > 1 ? " (همه: " + string.Join("، ", all) + ")" : ""));
        }

        /// <summary>
        /// Starts one TCP probe per IP at the same time and returns the first one that succeeds, in
        /// completion order rather than list order. Example: if the second IP answers before the
        /// first, the second is returned. Returns null for an empty list or when every probe fails.
        /// </summary>
        private static async Task<string?> FirstTcpReachableAsync(IReadOnlyList<string> ips, int port, int timeoutMs)
        {
            if (ips.Count == 0) return null;
            var pending = ips.Select(async ip => await TryTcpReachable(ip, port, timeoutMs) ? ip : null).ToList();
            while (pending.Count > 0)
            {
                // Each finished task is removed, so the loop ends after at most ips.Count rounds.
                var done = await Task.WhenAny(pending);
                pending.Remove(done);
                var result = done.Result; // این تسک قبلاً تمام شده
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>
        /// Finds the item whose Tag string parses to the enum's integer value. When nothing matches
        /// and nothing is selected yet, it falls back to the first item; a previous selection is
        /// kept. The proxy panel is refreshed afterwards either way.
        /// </summary>
        private void SelectNetMode(NetConnectionMode mode)
        {
            foreach (var item in NetModeCombo.Items)
            {
                if (item is ComboBoxItem c && c.Tag is string tag && int.TryParse(tag, out var v) && v == (int)mode)
                {
                    NetModeCombo.SelectedItem = c;
                    break;
                }
            }
            if (NetModeCombo.SelectedItem == null && NetModeCombo.Items.Count > 0) NetModeCombo.SelectedIndex = 0;
            UpdateManualProxyPanel();
        }

        /// <summary>
        /// Reverse of SelectNetMode. A missing control, no selection, a non-numeric tag or an
        /// undefined value all map to Auto.
        /// </summary>
        private NetConnectionMode SelectedNetMode()
        {
            if (NetModeCombo?.SelectedItem is ComboBoxItem c && c.Tag is string tag
                && int.TryParse(tag, out var v) && Enum.IsDefined(typeof(NetConnectionMode), v))
                return (NetConnectionMode)v;
            return NetConnectionMode.Auto;
        }

        /// <summary>
        /// The panel is enabled only in ManualProxy mode and dimmed to half opacity otherwise. It
        /// returns early while the panel does not exist yet.
        /// </summary>
        private void UpdateManualProxyPanel()
        {
            if (ManualProxyPanel == null) return;
            var manual = SelectedNetMode() == NetConnectionMode.ManualProxy;
            ManualProxyPanel.IsEnabled = manual;
            ManualProxyPanel.Opacity = manual ? 1.0 : 0.5;
        }

        private void OnNetModeChanged(object sender, SelectionChangedEventArgs e) => UpdateManualProxyPanel();

        /// <summary>
        /// Shows the description of NetworkRoute.Current, so it reflects whatever the last
        /// evaluation stored.
        /// </summary>
        private void UpdateNetRouteText()
        {
            if (NetRouteText == null) return;
            NetRouteText.Text = "مسیرِ فعلی: " + NetworkRoute.Current.Description;
        }

        /// <summary>
        /// A failed evaluation is only logged; the label is still refreshed from
        /// NetworkRoute.Current afterwards.
        /// </summary>
        private async void OnNetRouteRetest(object sender, RoutedEventArgs e)
        {
            NetRouteText.Text = "در حالِ آزمایشِ مسیر ...";
            try { await NetworkRoute.EvaluateAsync("آزمایشِ دستی"); }
            catch (Exception ex) { AppLog.Log("NET", "آزمایشِ مسیر ناموفق بود: " + ex.Message); }
            UpdateNetRouteText();
        }

        /// <summary>
        /// Manual mode with a blank host is rejected before anything is written. Otherwise every
        /// proxy field is stored whatever the mode, and Enabled is true only for ManualProxy. The
        /// settings are saved and the proxy is applied to HttpFactory before the route test, so the
        /// test runs with the new settings.
        /// </summary>
        private async void OnSaveProxy(object sender, RoutedEventArgs e)
        {
            var mode = SelectedNetMode();
            if (mode == NetConnectionMode.ManualProxy && string.IsNullOrWhiteSpace(ProxyHostBox.Text))
            {
                WpfMessageBox.Show(this, "برای حالتِ «پروکسیِ دستی»، آدرسِ پروکسی را وارد کنید.",
                    "تنظیماتِ ارتباط", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _book.Data.Proxy.Mode = mode;
            _book.Data.Proxy.Enabled = mode == NetConnectionMode.ManualProxy;
            _book.Data.Proxy.Host = ProxyHostBox.Text.Trim();
            // The parse result is ignored; a failed parse leaves port at 0. For example, "abc" or
            // "-1" in the box ends up as 8080 on the next line.
            int.TryParse(ProxyPortBox.Text.Trim(), out var port);
            _book.Data.Proxy.Port = port > 0 ? port : 8080;
            _book.Data.Proxy.Username = ProxyUserBox.Text.Trim();
            _book.Data.Proxy.Password = ProxyPassBox.Password;
            _book.Save();
            HttpFactory.CurrentProxy = _book.Data.Proxy;

            NetRouteText.Text = "در حالِ آزمایشِ مسیر ...";
            string routeText;
            try { routeText = (await NetworkRoute.EvaluateAsync("تغییرِ تنظیماتِ ارتباط")).Description; }
            catch (Exception ex) { routeText = "نامشخص (" + ex.Message + ")"; }
            UpdateNetRouteText();

            // The note about the open server connection is added only while the client is
            // connected.
            var liveNote = _client?.IsConnected == true
                ? "\n\nاتصال‌های جدید (رله، آپدیت) از همین حالا از این مسیر می‌روند. "
                + "اتصالِ فعلی به سرور تا قطع و وصلِ بعدی روی مسیرِ قبلی می‌ماند؛ برای اعمالِ فوری یک بار از سرور قطع و وصل شوید."
                : "";
            WpfMessageBox.Show(this, "تنظیماتِ ارتباط ذخیره شد.\n\nمسیرِ فعلی: " + routeText + liveNote,
                "تنظیماتِ ارتباط", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Returns the selected item's Tag as a byte-rate limit, or 1024 * 1024 when nothing is
        /// selected or the tag is not a number.
        /// </summary>
        private long CurrentFileSpeedLimit()
        {
            if (FileSpeedCombo.SelectedItem is ComboBoxItem c && c.Tag is string tag && long.TryParse(tag, out var limit))
                return limit;
            return 1024 * 1024;
        }

        /// <summary>
        /// Only an exact tag match selects an item; any other value falls back to the item at index
        /// 1.
        /// </summary>
        private void SelectFileSpeed(long limit)
        {
            foreach (var item in FileSpeedCombo.Items)
                if (item is ComboBoxItem c && c.Tag is string tag && long.TryParse(tag, out var v) && v == limit)
                {
                    FileSpeedCombo.SelectedItem = c;
                    return;
                }
            FileSpeedCombo.SelectedIndex = 1;
        }

        private void OnRegenRandom(object sender, RoutedEventArgs e)
        {
            // The new password returned by _security is shown at once; with no _security nothing
            // happens.
            if (_security != null) RandomPwText.Text = _security.RegenerateRandom();
        }

        /// <summary>
        /// Editing controls are enabled only when MachineStore is writable, and the elevate button
        /// is shown only when it is not. The clear button also needs an existing password.
        /// </summary>
        private void RefreshUnattendedUi()
        {
            var status = MachineStore.GetStatus();
            var canWrite = MachineStore.CanWrite;

            UnattendedEditPanel.IsEnabled = canWrite;
            UnattendedElevateButton.Visibility = canWrite ? Visibility.Collapsed : Visibility.Visible;
            UnattendedClearButton.IsEnabled = canWrite && status.HasUnattendedPassword;

            // The flag is set while IsChecked is assigned so OnServerModeChanged ignores the
            // change that assignment raises.
            _serverModeUiUpdating = true;
            ServerModeCheck.IsChecked = MachineStore.IsServerModeEnabled;
            // The checkbox is locked in portable mode even for a writable store.
            ServerModeCheck.IsEnabled = canWrite && !App.IsPortable;
            _serverModeUiUpdating = false;
            // Only the heartbeat's active flag is used.
            var (svcActive, _) = MachineStore.ReadServiceHeartbeat();
            // Portable mode takes priority; with server mode off the text is empty. Otherwise the
            // heartbeat chooses between the active and the warning message.
            ServerModeStatusText.Text = App.IsPortable
                ? "نسخه‌ی پرتابل سرویس ندارد؛ حالتِ سرور (ورود از صفحه‌ی لاگین) فقط در نسخه‌ی نصب‌شده برای همه‌ی کاربران کار می‌کند."
                : !MachineStore.IsServerModeEnabled
                ? ""
                : svcActive ? "✅ سرویس فعال است و میزبانی را بر عهده دارد."
                : "⚠ حالتِ سرور روشن است ولی سرویس اجرا نمی‌شود — سرویس را نصب کنید "
                + "(نصبِ «برای همه‌ی کاربران»). تا آن موقع این برنامه مثلِ قبل میزبانی می‌کند.";

            var idPart = string.IsNullOrEmpty(status.MachineId)
                ? "" : "شناسه‌ی ماشین: " + FormatId(status.MachineId) + " — ";
            // Order of precedence: a reported problem, then an unreadable store, then a set
            // password with the machine id prefix, and otherwise the not-set text.
            UnattendedStatusText.Text = status.Problem != null
                ? "⚠ " + status.Problem
                : !status.Readable ? "وضعیت فقط برای مدیر قابلِ مشاهده است. برای تنظیم، برنامه را با دسترسیِ مدیر اجرا کنید."
                : status.HasUnattendedPassword ? "✅ " + idPart + "رمزِ بدونِ حضور تنظیم شده است."
                : "رمزِ بدونِ حضور تنظیم نشده — اتصالِ بدونِ حضور غیرفعال است.";
        }

        /// <summary>
        /// The confirmation must match before MachineStore is asked, which receives the account's
        /// id and secret along with the password. Errors from either step share
        /// UnattendedErrorText. On success both boxes are cleared and the panel is refreshed.
        /// </summary>
        private void OnSaveUnattended(object sender, RoutedEventArgs e)
        {
            // The previous error is hidden first, so a successful save leaves no error visible.
            UnattendedErrorText.Visibility = Visibility.Collapsed;
            var pw = UnattendedPwBox.Password ?? "";
            var confirm = UnattendedPwConfirmBox.Password ?? "";

            string? error = null;
            if (pw != confirm) error = "رمز و تکرارش یکی نیستند.";
            else if (!MachineStore.TrySetUnattendedPassword(
                pw, _book.Data.MyId, _book.Data.MySecret, out var err)) error = err;

            if (error != null)
            {
                UnattendedErrorText.Text = error;
                UnattendedErrorText.Visibility = Visibility.Visible;
                return;
            }
            UnattendedPwBox.Clear();
            UnattendedPwConfirmBox.Clear();
            AppLog.Log("SECURITY", "رمزِ بدونِ حضور (سطحِ ماشین) ذخیره شد.");
            RefreshUnattendedUi();
        }

        private void OnClearUnattended(object sender, RoutedEventArgs e)
        {
            var r = WpfMessageBox.Show(this,
                "رمزِ بدونِ حضور حذف شود؟\nپس از حذف، وقتی کسی وارد نشده باشد نمی‌توان به این سیستم وصل شد.",
                "دسترسیِ بدونِ حضور", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Any answer other than Yes, including closing the box, cancels.
            if (r != MessageBoxResult.Yes) return;

            if (!MachineStore.TryClearUnattendedPassword(out var err))
            {
                UnattendedErrorText.Text = err;
                UnattendedErrorText.Visibility = Visibility.Visible;
                return;
            }
            AppLog.Log("SECURITY", "رمزِ بدونِ حضور حذف شد.");
            RefreshUnattendedUi();
        }

        private void OnElevateForUnattended(object sender, RoutedEventArgs e)
            => ((App)WpfApplication.Current).RestartElevated();

        private void OnServerModeChanged(object sender, RoutedEventArgs e)
        {
            // Skips changes made by RefreshUnattendedUi and any raised before the window has
            // loaded.
            if (_serverModeUiUpdating || !IsLoaded) return;
            var desired = ServerModeCheck.IsChecked == true;
            // The trimmed server URL box text is passed along with the desired state.
            if (!MachineStore.TrySetServerMode(
                desired, ServerUrlBox.Text.Trim(), out var err))
            {
                UnattendedErrorText.Text = err;
                UnattendedErrorText.Visibility = Visibility.Visible;
            }
            else if (desired)
            {
                WpfMessageBox.Show(this,
                    "حالتِ سرور روشن شد.\n\n"
                    + "از این به بعد سرویسِ PeldeNor (اگر نصب باشد) حتی روی صفحه‌ی ورودِ ویندوز میزبانی می‌کند "
                    + "و فقط با رمزِ بدونِ حضور می‌شود وصل شد.\n\n"
                    + "برای اعمالِ کامل، این پنجره‌ی PeldeNor را از tray کاملاً ببندید (Exit) تا شناسه و پورت را به سرویس بسپارد.",
                    "حالتِ سرور", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            // Refreshing reloads IsChecked from MachineStore, so a failed change puts the checkbox
            // back to the stored state.
            RefreshUnattendedUi();
        }

        /// <summary>
        /// اگر یک نسخه‌ی قدیمیِ PeldeNor در Program Files روی همین ماشین هست، هشدار می‌دهد تا حذف شود.
        /// </summary>
        private void OfferOldInstallRemoval()
        {
            // Returns at once when there is no older install, and the service host never shows the
            // prompt.
            if (App.OlderMachineInstall is not { } older) return;
            if (App.IsServiceHost) return;
            var (version, uninstaller) = older;
            try
            {
                var answer = WpfMessageBox.Show(this,
                    $"یک نسخه‌ی قدیمیِ PeldeNor ({version}) هم روی این کامپیوتر (در Program Files) نصب است.\n\n"
                    + "ممکن است بعد از ری‌استارت آن نسخه‌ی قدیمی به‌جای این نسخه اجرا شود و اتصال‌ها کار نکنند.\n\n"
                    + "آیا حذف شود؟ (شناسه، رمزها و مخاطب‌ها دست نمی‌خورند؛ ویندوز دسترسیِ مدیر می‌خواهد.)",
                    "نسخه‌ی قدیمیِ PeldeNor", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (answer != MessageBoxResult.Yes) return;
                // The runas verb with shell execute makes Windows ask for elevation before the
                // uninstaller runs with /SILENT /NORESTART. A refused elevation raises an
                // exception, which the catch below logs.
                Process.Start(new ProcessStartInfo { FileName = uninstaller, Arguments = "/SILENT /NORESTART", UseShellExecute = true, Verb = "runas" });
                AppLog.Log("APP", $"حذفِ نسخه‌ی قدیمیِ {version} شروع شد ({uninstaller}).");
            }
            catch (Exception ex) { AppLog.Log("APP", "حذفِ نسخه‌ی قدیمی انجام نشد: " + ex.Message); }
        }

        /// <summary>
        /// شناسه/رمزِ ماشین را (اگر امکان دارد) روی هرکسی که به این ماشین وارد می‌شود اعمال می‌کند.
        /// ماشینی که هنوز شناسه ندارد: همان شناسه‌ی سطحِ حساب به ماشین نسبت داده می‌شود (یک‌بارِ خودکار).
        /// </summary>
        private void ApplyMachineIdentity()
        {
            // Any exception leaves the method with the account identity still in _book.Data, as
            // the log message in the catch says.
            try
            {
                if (!MachineIdentity.Applies) return;
                var userId = _book.Data.MyId;
                var userSecret = _book.Data.MySecret;

                var machine = MachineIdentity.Load();
                if (machine == null)
                {
                    var guid = MachineIdentity.MachineGuid;
                    // فقط وقتی شناسه‌ی حساب ارزشِ انتقال دارد که برای همین ماشینش صادر شده باشد
                    // (IdMachineGuid = این ماشین). در غیر این صورت (شناسه‌ی کاربرِ روی ماشینِ دیگر در یک پروفایلِ رومینگ):
                    // شناسه‌ی بکرِ ماشین از سرور گرفته می‌شود — یعنی «ماشینِ جدید».
                    var userIdIsFromThisMachine = string.IsNullOrEmpty(_book.Data.IdMachineGuid)
                        || string.Equals(_book.Data.IdMachineGuid, guid, StringComparison.OrdinalIgnoreCase);
                    // Adoption needs a non-empty id and secret plus an IdMachineGuid that is empty
                    // or equal to this machine's. Example: an empty IdMachineGuid counts as this
                    // machine, so the account id is adopted.
                    var adopt = !string.IsNullOrEmpty(userId) && !string.IsNullOrEmpty(userSecret) && userIdIsFromThisMachine;
                    if (adopt)
                    {
                        if (!MachineIdentity.Save(userId!, userSecret!)) return; // ذخیره ناموفق ⇒ شناسه را دست‌نخورده رها کن
                        machine = (userId!, userSecret!);
                        AppLog.Log("ID", "شناسه‌ی " + userId + " شناسه‌ی این کامپیوتر شد (نصبِ سراسری؛ برای همه‌ی کاربرانِ این کامپیوتر).");
                    }
                    else
                    {
                        AppLog.Log("ID", string.IsNullOrEmpty(userId)
                            ? "این کامپیوتر هنوز شناسه ندارد — از سرور گرفته و برای کلِ کامپیوتر ذخیره می‌شود."
                            : "شناسه‌ی " + userId + " روی کامپیوترِ دیگری صادر شده (پروفایلِ رومینگ) — این کامپیوتر شناسه‌ی خودش را می‌گیرد.");
                    }
                }

                // The account identity is kept in UserIdentityForDisk before MyId and MySecret are
                // replaced. When machine is still null, both become null, which leaves the machine
                // waiting for an id from the server.
                _book.UserIdentityForDisk = (userId, userSecret);
                _book.Data.MyId = machine?.Item1;
                _book.Data.MySecret = machine?.Item2;
                // Activate runs even without a machine identity, so later PersistIdentity calls
                // write to the machine store.
                MachineIdentity.Activate();
                AppLog.Log("ID", machine == null
                    ? "شناسه‌ی ماشین فعال شد (در انتظارِ صدور)."
                    : "شناسه‌ی ماشین فعال است: " + machine.Value.Item1);
            }
            catch (Exception ex) { AppLog.Log("ID", "شناسه‌ی ماشین اعمال نشد — ادامه با شناسه‌ی کاربر: " + ex.Message); }
        }

        /// <summary>
        /// شناسه/رمز را عوض می‌کند — روی ماشین ⇒ برای همه‌ی کاربران، در غیر این صورت فقط در حسابِ فعلی.
        /// </summary>
        private void PersistIdentity(string id, string secret)
        {
            // An empty secret leaves the stored secret in place.
            _book.Data.MyId = id;
            if (!string.IsNullOrEmpty(secret)) _book.Data.MySecret = secret;
            if (MachineIdentity.IsActive)
                MachineIdentity.Save(id, _book.Data.MySecret ?? "");
            else
            {
                // شناسه‌ی صادر‌شده را به همین ماشین گره بزن تا بعدها روی سخت‌افزارِ دیگری دوباره ادعا نشود
                _book.Data.IdMachineGuid = MachineIdentity.MachineGuid;
                _book.Save();
            }
        }

        /// <summary>
        /// Returns the user's answer. When called off the UI thread, the question is queued to the
        /// dispatcher and the caller blocks for up to 60 seconds. A timeout or any exception counts
        /// as a refusal.
        /// </summary>
        private bool AskInsecureContinue(string reason)
        {
            try
            {
                // Blocking the UI thread while waiting on work queued to that same thread would
                // never finish, so the UI thread asks directly.
                if (Dispatcher.CheckAccess())
                    return ConfirmUnencryptedConnection(reason);
                var op = Dispatcher.InvokeAsync(() => ConfirmUnencryptedConnection(reason));
                if (op.Task.Wait(TimeSpan.FromSeconds(60))) return op.Task.Result;
                AppLog.Log("SECURITY", "پرسشِ «ادامه بدونِ رمزنگاری» تا ۶۰ ثانیه پاسخ نگرفت ⇒ رد شد.");
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// A new identity is fetched first, so the message can show both the old id and the newly
        /// issued one. A failure anywhere is only logged and no message appears.
        /// </summary>
        private async Task TakeOwnIdentityAfterCloneAsync(string oldId)
        {
            try
            {
                await ResetIdentityAndReconnectAsync("کپیِ سیستمِ دیگر (تأییدِ سرور)");
                WpfMessageBox.Show(this,
                    "شناسه‌ی «" + FormatId(oldId) + "» متعلق به سیستمِ دیگری است و این سیستم کپیِ آن بود "
                    + "(کپیِ پوشه‌ی برنامه یا ماشینِ مجازیِ کلون‌شده).\n\nاین سیستم یک شناسه‌ی اختصاصی گرفت: "
                    + FormatId(_book.Data.MyId ?? "") + "\nاز این پس همین شناسه ثابت می‌ماند.",
                    "شناسه‌ی اختصاصی", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { AppLog.Log("ID", "گرفتنِ شناسه‌ی اختصاصی ناموفق بود: " + ex.Message); }
        }

        /// <summary>
        /// Order matters here. The id and secret are cleared and the active store is wiped, then
        /// the client is stopped, the warning flags are reset, and a fresh connection is opened.
        /// </summary>
        private async Task ResetIdentityAndReconnectAsync(string why)
        {
            var oldId = _book.Data.MyId;
            AppLog.Log("ID", $"این سیستم به‌جای شناسه‌ی تکراریِ {oldId} شناسه‌ی جدید می‌گیرد ({why}).");
            _book.Data.MyId = null;
            _book.Data.MySecret = null;
            // ماشین ⇒ فقط این ماشین؛ حسابِ فعلی (و بقیه) دست‌نخورده
            if (MachineIdentity.IsActive) MachineIdentity.Clear();
            else { _book.Data.IdMachineGuid = null; _book.Save(); }
            try { if (_client != null) await _client.StopAsync(); }
            catch { }
            _duplicateIdWarned = false;
            _userWentOffline = false; // برای گرفتن شناسه‌ی جدید وصل می‌شویم
            await ConnectToServerAsync();
        }

        /// <summary>
        /// Takes the identity and server URL from the machine store; if either is missing, the
        /// book's values stay and only a warning is logged. The access overrides below apply in
        /// both cases. Changes stay in memory, since _book.Save is not called.
        /// </summary>
        private void ApplyServiceHostOverrides()
        {
            var identity = MachineStore.GetMachineIdentity();
            var serverUrl = MachineStore.GetServerUrl();
            if (identity == null || string.IsNullOrWhiteSpace(serverUrl))
                AppLog.Log("HOST", "⚠ حالتِ سرور: شناسه یا آدرسِ سرور در تنظیماتِ ماشین نیست — مدیر باید حالتِ سرور را دوباره روشن کند.");
            else
            {
                _book.Data.MyId = identity.Value.Item1;
                _book.Data.MySecret = identity.Value.Item2;
                _book.Data.ServerUrl = serverUrl;
            }
            _book.Data.AutoConnectServer = true; // سرویس همیشه به سرور می‌پیوندد
            _book.Data.Access.InteractiveApproval = false; // پنجره‌ی محلی وجود ندارد
            _book.Data.Access.FixedPasswordEnabled = false; // در حالِ سرور فقط رمزِ بدونِ حضور
            // The display name becomes the machine name plus the fixed suffix.
            _book.Data.MyDisplayName = Environment.MachineName + " (سرور)";
            AppLog.Log("HOST", "میزبانِ سرویس با شناسه‌ی ماشین " + _book.Data.MyId + " آماده است (فقط رمزِ بدونِ حضور).");
        }

        /// <summary>
        /// Checks run in order and any failure returns before anything is stored: mismatch, then
        /// empty-but-enabled, then strength. The interactive, insecure-compat and fixed-password
        /// settings are then written together and saved once. Both entries are trimmed before
        /// comparing, so leading and trailing spaces never reach the stored password.
        /// </summary>
        private void OnSaveSecurity(object sender, RoutedEventArgs e)
        {
            var newFixed = FixedPwBox.Password?.Trim() ?? "";
            var confirm = FixedPwConfirmBox.Password?.Trim() ?? "";
            var enableFixed = FixedPwEnableCheck.IsChecked == true;

            if (newFixed != confirm)
            {
                FixedPwMismatchText.Visibility = Visibility.Visible;
                FixedPwConfirmBox.Focus();
                return; // بدونِ ذخیره تا یکسان شدن
            }
            FixedPwMismatchText.Visibility = Visibility.Collapsed;

            // رمزِ ثابتِ فعال نباید خالی باشد
            if (enableFixed && newFixed.Length == 0)
            {
                WpfMessageBox.Show(this, "رمزِ ثابت فعال است ولی خالی مانده. یک رمز وارد کنید.",
                    "رمز خالی", MessageBoxButton.OK, MessageBoxImage.Warning);
                FixedPwBox.Focus();
                return;
            }

            // رمزِ پایدارِ جدید حتماً باید قوی باشد (رمز کوتاه در برابر brute-force ناامن می‌شود)؛
            // رمزِ قبلیِ بدونِ تغییر فقط وقتی دوباره بررسی نمی‌شود که از قبل فعال بوده است.
            if (enableFixed && (newFixed != _book.Data.Access.FixedPassword || !_book.Data.Access.FixedPasswordEnabled))
            {
                var weak = AccessSecurity.ValidatePersistentPassword(newFixed);
                if (weak != null)
                {
                    WpfMessageBox.Show(this, weak, "رمزِ ضعیف", MessageBoxButton.OK, MessageBoxImage.Warning);
                    FixedPwBox.Focus();
                    return;
                }
            }

            _book.Data.Access.InteractiveApproval = InteractiveCheck.IsChecked == true;

            // «حالت سازگاریِ ناامن» — اگر تازه روشن شد، یک بار هشدار
            var insecureCompat = InsecureCompatCheck.IsChecked == true;
            // The warning appears only when the option goes from off to on, with No as the default
            // button. Declining clears both the value and the checkbox.
            if (insecureCompat && !_book.Data.AllowInsecureCompat)
            {
                var answer = WpfMessageBox.Show(this,
                    "با روشن کردنِ «حالتِ سازگاریِ ناامن»، اتصال با سیستم‌هایی که رمزنگاری ندارند "
                    + "(ویندوز ۷/۸٫۱ یا نسخه‌های قدیمیِ PeldeNor) بدونِ پرسش و بدونِ رمزنگاری انجام می‌شود.\n\n"
                    + "در این حالت تصویر، کلیدهای تایپ‌شده (حتی رمزها) و فایل‌ها روی شبکه قابلِ شنودند.\n\n"
                    + "فقط وقتی روشن کنید که چاره‌ای جز کار با سیستمِ قدیمی ندارید. ادامه می‌دهید؟",
                    "هشدارِ امنیتی", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (answer != MessageBoxResult.Yes) { insecureCompat = false; InsecureCompatCheck.IsChecked = false; }
            }
            _book.Data.AllowInsecureCompat = insecureCompat;
            // The static flag is set right away, apart from the settings file.
            SecureChannel.AllowInsecureCompat = insecureCompat; // اعمالِ فوری روی اتصال‌های آینده
            if (insecureCompat) AppLog.Log("SECURITY", "⚠ «حالتِ سازگاریِ ناامن» توسطِ کاربر روشن شد.");

            _book.Data.Access.FixedPasswordEnabled = enableFixed;
            // The password is stored even when it is disabled.
            _book.Data.Access.FixedPassword = newFixed;
            _book.Save();

            // This box has no owner window, unlike the others.
            WpfMessageBox.Show("تنظیمات امنیتی ذخیره شد.");
        }

        private void OnCopyId(object sender, RoutedEventArgs e)
        {
            // Tag holds the unformatted id, so the spaces added by FormatId are never copied.
            var raw = MyIdText.Tag as string; // شناسه‌ی خام
            if (string.IsNullOrWhiteSpace(raw)) return;
            if (TrySetClipboardText(raw))
                SetStatus("شناسه کپی شد.", _client?.IsConnected == true);
            else
                SetStatus("کپیِ شناسه ممکن نشد (کلیپ‌بورد مشغول است).", _client?.IsConnected == true);
        }

        /// <summary>
        /// Inserts a thin space (U+2009) before every third character, counted from the start.
        /// Example: "123456789" becomes "123 456 789" and "1234" becomes "123 4". Blank input gives
        /// "—".
        /// </summary>
        private static string FormatId(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return "—";
            var sb = new System.Text.StringBuilder(id.Length + id.Length / 3);
            for (var k = 0; k < id.Length; k++)
            {
                if (k > 0 && k % 3 == 0) sb.Append('\u2009'); // جداکننده‌ی ظریف بین هر سه رقم
                sb.Append(id[k]);
            }
            return sb.ToString();
        }

        private static bool TrySetClipboardText(string text)
        {
            // Up to five attempts with a 60 ms sleep after each failure, so the calling thread
            // sleeps at most about 300 ms. Every exception is swallowed.
            for (var i = 0; i < 5; i++) // کلیپ‌بورد گاهی توسط پردازه‌ی دیگری قفل است
            {
                try
                {
                    Clipboard.SetText(text);
                    return true;
                }
                catch
                {
                    Thread.Sleep(60);
                }
            }
            return false;
        }

        private void SetStatus(string text, bool ok)
        {
            StatusText.Text = text;
            // The dot brush comes from the application resources "OnlineBrush" or "OfflineBrush",
            // chosen by ok.
            StatusDot.Fill = (System.Windows.Media.Brush)WpfApplication.Current.Resources[ok ? "OnlineBrush" : "OfflineBrush"];
        }

        private void OnClosedHandler(object? sender, EventArgs e)
        {
            // Releases the window's network objects when it closes. _nat and _client may be null,
            // and the client's async disposal is started without being awaited.
            _discovery.Dispose();
            _listener.Dispose();
            _nat?.Dispose();
            _ = _client?.DisposeAsync();
        }
    }
}
