/*
 * Handles the main window's settings and connection controls. Display name, quality policy, theme,
 * display defaults and the elevation choice are written into _book.Data and persisted with
 * _book.Save(). Typed, contact and discovered targets all pass through ConnectTo, which sends them
 * either to a direct IP connection or to an ID-based connection. Auto-reconnect for session
 * windows is rate-limited by a per-peer timestamp log in _reconnectLog, which ReconnectBudgetLeft
 * prunes and the reconnect handler appends to. The flags _qualityUiLoading and
 * _runAsAdminUiUpdating are raised while code sets controls, so the matching change handlers skip
 * those programmatic events.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using RemoteDesk.Client.Services;
using RemoteDesk.Client.Session;
using RemoteDesk.Shared.Gateway;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Threading;
using System.Linq;

namespace RemoteDesk.Client
{
    public partial class MainWindow : Window
    {
        private void OnDisplayNameChanged(object sender, RoutedEventArgs e)
        {
            var name = DisplayNameBox.Text.Trim();
            // Blank input and an unchanged name return early, so nothing is saved and the server
            // is not contacted.
            if (string.IsNullOrWhiteSpace(name) || name == _book.Data.MyDisplayName) return;
            _book.Data.MyDisplayName = name;
            _book.Save();
            // همین الان به سرور هم اعلام می‌شود تا پنل بلافاصله نام تازه را ببیند.
            if (!string.IsNullOrEmpty(CurrentMyId))
            {
                // A failure to announce the identity is ignored; the name is already saved
                // locally, and the status line below is still shown.
                try
                {
                    _discovery.SetIdentity(CurrentMyId, name);
                }
                catch
                {
                }
            }

            // The second argument reflects whether the server client is currently connected, so
            // the status keeps the correct online state.
            SetStatus($"نام نمایشی ذخیره شد: {name}", _client?.IsConnected == true);
        }

        /// <summary>
        /// Passing null makes ConnectTo read the target from ConnectBox.
        /// </summary>
        private void OnConnectAny(object sender, RoutedEventArgs e) => ConnectTo(null);

        /// <summary>سقفِ اتصالِ دوبارهٔ خودکار: پنج تلاش در هر پنجِ دقیقه — حلقهٔ بی‌پایان نه.</summary>
        private bool ReconnectBudgetLeft(string peerId)
        {
            // A peer with no recorded attempts always has budget left.
            if (!_reconnectLog.TryGetValue(peerId, out var log)) return true;
            // Pruning edits the stored list in place, so old entries are dropped for later checks
            // too. Example: attempts 1, 2, 3, 4 and 6 minutes ago leave four entries, and 4 < 5
            // allows another try.
            log.RemoveAll(t => DateTime.UtcNow - t > TimeSpan.FromMinutes(5));
            return log.Count < 5;
        }

        /// <summary>اتصالِ دوبارهٔ خودکارِ نشست؛ هر تلاش ثبت می‌شود تا سقفِ بالا رعایت شود.</summary>
        private void AttachAutoReconnect(RemoteSessionWindow w, string peerId)
        {
            // Without a peer ID there is no key to count attempts under, so the window gets no
            // auto-reconnect hooks.
            if (string.IsNullOrWhiteSpace(peerId))
                return;
            // The session window asks this delegate before reconnecting, so it sees the current
            // five-minute budget for this peer.
            w.ReconnectAllowed = () => ReconnectBudgetLeft(peerId);
            // BeginInvoke runs the logging and window calls on this window's dispatcher thread,
            // wherever the event is raised.
            w.ReconnectRequested += () => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_reconnectLog.TryGetValue(peerId, out var log))
                    _reconnectLog[peerId] = log = new List<DateTime>();
                // The attempt is recorded before connecting, so the logged count and the next
                // budget check include this attempt.
                log.Add(DateTime.UtcNow);
                AppLog.Log("RECONNECT", $"اتصالِ دوباره به {peerId} (تلاشِ {log.Count} در ۵ دقیقه‌ی اخیر).");
                // A minimized window is restored first, because Show and Activate alone would
                // leave it minimized.
                if (WindowState == WindowState.Minimized)
                    WindowState = WindowState.Normal;
                Show();
                Activate();
                // Setting Topmost on and then off brings the window to the front without leaving
                // it pinned above other windows.
                Topmost = true;
                Topmost = false;
                ConnectTo(peerId);
            }));
        }

        /// <summary>پنجره را وسطِ ناحیهٔ کاریِ مانیتوری می‌گذارد که الان روی آن است.</summary>
        private void CenterOnCurrentMonitor()
        {
            try
            {
                // EnsureHandle creates the native window handle if it does not exist yet, so
                // centering also works before the window is shown.
                var hWnd = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
                var monitor = MonitorFromWindow(hWnd, 2 /* MONITOR_DEFAULTTONEAREST */);
                var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                // If either Win32 query fails, the window keeps its current position.
                if (!GetMonitorInfo(monitor, ref mi) || !GetWindowRect(hWnd, out var wr))
                    return;
                // Sizes come from Win32 rectangles, so they are physical pixels, not WPF
                // device-independent units.
                var w = wr.Right - wr.Left;
                var h = wr.Bottom - wr.Top;
                var areaW = mi.rcWork.Right - mi.rcWork.Left;
                var areaH = mi.rcWork.Bottom - mi.rcWork.Top;
                // Math.Max keeps the left or top edge on the work area when the window is larger
                // than it. Example: a 1920×1040 work area at 0,0 and an 800×600 window give x =
                // 560 and y = 220.
                var x = mi.rcWork.Left + Math.Max(0, (areaW - w) / 2);
                var y = mi.rcWork.Top + Math.Max(0, (areaH - h) / 2);
                // Width and height of 0 are ignored because of NOSIZE; the flags also leave the
                // activation and the z-order unchanged.
                SetWindowPos(hWnd, IntPtr.Zero, x, y, 0, 0, 0x0001 /* NOSIZE */ | 0x0010 /* NOACTIVATE */ | 0x0004 /* NOZORDER */);
                AppLog.Log("APP", $"پنجره وسطِ مانیتور: {x},{y} {w}×{h}px — ناحیه‌ی کاری {mi.rcWork.Left},{mi.rcWork.Top} {areaW}×{areaH}px");
            }
            catch (Exception ex)
            {
                AppLog.Log("APP", "وسط‌چینیِ پنجره: " + ex.Message);
            }
        }

        /// <summary>
        /// Selects the first ComboBoxItem whose string Tag equals tag. When no item matches, the
        /// first item is selected instead.
        /// </summary>
        private static void SelectByTag(ComboBox cb, string tag)
        {
            foreach (var item in cb.Items)
                if (item is ComboBoxItem c && c.Tag as string == tag) { cb.SelectedItem = c; return; }
            cb.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns fallback when nothing is selected, when the selection is not a ComboBoxItem, or
        /// when its Tag is not a string.
        /// </summary>
        private static string TagOf(ComboBox cb, string fallback)
            => (cb.SelectedItem as ComboBoxItem)?.Tag as string ?? fallback;

        private void LoadQualityUi()
        {
            // Returns if the checkbox is still null, meaning the named controls have not been
            // created yet.
            if (UseServerQualityCheck == null)
                return;
            // While this flag is set, OnQualityPolicyChanged ignores the change events raised by
            // the assignments below; the finally block always clears it.
            _qualityUiLoading = true;
            try
            {
                var useServer = _book.Data.UseServerQualityPolicy;
                // The controls show the server policy when it is in force, otherwise the locally
                // stored policy.
                var policy = useServer ? QualitySettings.Server : QualitySettings.Current;
                UseServerQualityCheck.IsChecked = useServer;
                SelectByTag(QualityInternetCombo, policy.InternetMode);
                SelectByTag(QualityLanCombo, policy.LanMode);
                SelectByTag(QualityStartCombo, policy.StartScale.ToString());
                SelectByTag(QualityStepCombo, policy.StepSeconds.ToString());
                QualityCongestionCheck.IsChecked = policy.Congestion;
                // Under the server policy the individual controls are read-only, so only the
                // checkbox can be changed.
                foreach (var c in new Control[] { QualityInternetCombo, QualityLanCombo, QualityStartCombo, QualityStepCombo, QualityCongestionCheck })
                    c.IsEnabled = !useServer;
            }
            finally
            {
                _qualityUiLoading = false;
            }
        }

        private void OnQualityPolicyChanged(object sender, RoutedEventArgs e)
        {
            // Skips events raised while LoadQualityUi fills the controls, and events that arrive
            // before the controls exist.
            if (_qualityUiLoading || UseServerQualityCheck == null)
                return;
            var data = _book.Data;
            var useServer = UseServerQualityCheck.IsChecked == true;
            // With the server policy on, only the flag is stored and the local values stay as they
            // were.
            if (!useServer)
            {
                // This branch runs only when the server-policy checkbox itself was just turned
                // off. It seeds the local settings from the server values instead of reading the
                // combos, which still show the server policy.
                if (data.UseServerQualityPolicy && ReferenceEquals(sender, UseServerQualityCheck))
                {
                    // با خاموش‌شدنِ سیاستِ سرور، مقادیرِ سرور نقطهٔ شروعِ تنظیماتِ محلی می‌شوند.
                    var server = QualitySettings.Server;
                    data.QualityInternetMode = server.InternetMode;
                    data.QualityLanMode = server.LanMode;
                    data.QualityStartScale = server.StartScale;
                    data.QualityStepSeconds = server.StepSeconds;
                    data.QualityCongestion = server.Congestion;
                }
                else
                {
                    // Any other change reads the combos. Defaults are "full", "full", 50 and 4
                    // when there is no selection, and also when a numeric tag does not parse.
                    data.QualityInternetMode = TagOf(QualityInternetCombo, "full");
                    data.QualityLanMode = TagOf(QualityLanCombo, "full");
                    data.QualityStartScale = int.TryParse(TagOf(QualityStartCombo, "50"), out var start) ? start : 50;
                    data.QualityStepSeconds = int.TryParse(TagOf(QualityStepCombo, "4"), out var step) ? step : 4;
                    data.QualityCongestion = QualityCongestionCheck.IsChecked == true;
                }
            }

            data.UseServerQualityPolicy = useServer;
            try
            {
                // A failed save is ignored; the in-memory policy is still refreshed and applied
                // below.
                _book.Save();
            }
            catch
            {
            }

            // Refresh runs before LoadQualityUi, so the reload reads the updated policy and sets
            // the enabled state to match useServer.
            QualitySettings.Refresh(data);
            LoadQualityUi();
        }

        private void ConnectTo(string? explicitTarget)
        {
            var target = (explicitTarget ?? ConnectBox.Text).Trim();
            if (string.IsNullOrEmpty(target))
                return;
            // Targets without a dot are treated as IDs, and all whitespace is removed from them.
            // Example: "123 456 789" becomes "123456789". Dotted IP targets keep their text.
            if (!target.Contains('.'))
                target = new string(target.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
            target = GatewayAddress.Normalize(target);

            // پشتِ Gateway، یک عددِ کوتاه شماره‌ی داخلیِ همان Gateway است.
            if (_viaGateway && _gatewayPolicy != null)
            {
                var len = target.Length;
                // Behind a gateway, one to four ASCII digits with a value above zero become an
                // extension on that gateway. Example: "12" becomes
                // GatewayAddress.Format(gatewayId, 12), while "0" and "00000" are left unchanged.
                if (len > 0 && len <= 4 && target.All(char.IsAsciiDigit) && int.TryParse(target, out var ext) && ext > 0)
                    target = GatewayAddress.Format(_gatewayPolicy.GatewayDeviceId, ext);
            }

            // The target is compared with both the stored ID and the ID in current use, because
            // either one can identify this machine.
            if ((!string.IsNullOrEmpty(_book.Data.MyId) && target == _book.Data.MyId)
                || (!string.IsNullOrEmpty(CurrentMyId) && target == CurrentMyId))
            {
                MessageBox.Show(this, "شما نمی‌توانید به خودتان متصل شوید.\nشناسه‌ی وارد شده متعلق به همین سیستم است.", "اتصال به خود", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var hostPart = target;
            // The text after the last colon is treated as a port and cut off before comparing
            // hosts. A colon at index 0 is not treated as a separator.
            var colon = target.LastIndexOf(':');
            if (colon > 0)
                hostPart = target.Substring(0, colon);
            if (NetworkInfo.GetAllLocalIPv4().Any(a => a.Ip.ToString() == hostPart) || hostPart == "127.0.0.1" || hostPart == "localhost")
            {
                MessageBox.Show(this, "شما نمی‌توانید به خودتان متصل شوید.\nآدرس IP وارد شده متعلق به همین سیستم است.", "اتصال به خود", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // The normalized target is remembered even if the connection later fails; a failed
                // save is ignored.
                _book.Data.LastConnectTarget = target;
                _book.Save();
            }
            catch
            {
            }

            if (target.Contains('.'))
            {
                var host = target;
                var port = _book.Data.DefaultListenPort;
                var sep = target.LastIndexOf(':');
                if (sep > 0 && int.TryParse(target.Substring(sep + 1), out var p))
                {
                    host = target.Substring(0, sep);
                    port = p;
                }

                AppLog.Log("FLOW", $"اتصال مستقیم IP → {host}:{port}");
                ConnectDirectIp(host, port);
                return;
            }

            // ID targets are connected asynchronously; the task is discarded, so this handler
            // returns without waiting for it.
            _ = TryConnectToAsync(target);
        }

        private void OnIdTextClick(object sender, MouseButtonEventArgs e)
        {
            // The ID to copy is read from the Tag, not from the displayed text, and only a
            // non-blank value is copied.
            if (MyIdText.Tag is string id && !string.IsNullOrWhiteSpace(id))
            {
                TrySetClipboardText(id);
                SetStatus("شناسه کپی شد: " + id, _client?.IsConnected == true);
            }
        }

        private void OnLocalIpClick(object sender, MouseButtonEventArgs e)
        {
            if (LocalIpText.Tag is string ip && ip.Length > 0)
            {
                TrySetClipboardText(ip);
                SetStatus("IP کپی شد: " + ip, _client?.IsConnected == true);
            }
        }

        private void OnServerToggle(object sender, RoutedEventArgs e)
        {
            // One button toggles the server connection: a connected client disconnects, and any
            // other state connects.
            if (_client?.IsConnected == true)
            {
                OnDisconnectFromServer(sender, e);
                return;
            }

            OnConnectToServer(sender, e);
        }

        private void OnContactMenu(object sender, RoutedEventArgs e)
        {
            // The clicked element's Tag must hold the contact's view model; otherwise no menu
            // opens.
            if (sender is not FrameworkElement fe || fe.Tag is not ContactVm contact)
                return;

            var menu = new ContextMenu();
            var connectItem = new MenuItem { Header = LocalizationManager.T("L_Connect", "اتصال") };
            // The ID is captured once, so the Connect item uses the ID the contact had when the
            // menu was built.
            var contactId = contact.Id;
            connectItem.Click += (_, _) =>
            {
                ConnectBox.Text = contactId;
                ConnectTo(contactId);
            };
            var editItem = new MenuItem { Header = LocalizationManager.T("L_EditName", "ویرایش نام"), DataContext = contact };
            editItem.Click += (s, _) => EditContactFromMenu(s);
            var deleteItem = new MenuItem { Header = LocalizationManager.T("L_DeleteContact", "حذف مخاطب"), DataContext = contact };
            deleteItem.Click += (s, _) => DeleteContactFromMenu(s);

            var groupsItem = new MenuItem { Header = LocalizationManager.T("L_AddToGroup", "افزودن به گروه") };
            foreach (var group in _book.Data.Groups)
            {
                var groupId = group.Id;
                // Group membership is looked up in the stored contact list by ID. A contact
                // missing from it shows every group unchecked.
                var inGroup = _book.Data.Contacts.FirstOrDefault(c => c.Id == contactId)?.GroupIds.Contains(groupId) ?? false;
                var groupItem = new MenuItem { Header = group.Name, IsChecked = inGroup };
                groupItem.Click += (_, _) => ToggleContactGroup(contact, groupId);
                groupsItem.Items.Add(groupItem);
            }

            var removeAllItem = new MenuItem { Header = LocalizationManager.T("L_RemoveFromAllGroups", "خارج از همه‌ی گروه‌ها") };
            removeAllItem.Click += (_, _) => ClearContactGroups(contact);

            menu.Items.Add(connectItem);
            menu.Items.Add(editItem);
            menu.Items.Add(new Separator());
            // The group submenu is added only when at least one group exists.
            if (groupsItem.Items.Count > 0)
                menu.Items.Add(groupsItem);
            menu.Items.Add(removeAllItem);
            menu.Items.Add(new Separator());
            menu.Items.Add(deleteItem);
            // The menu is built anew on each click and opens at the clicked element.
            menu.PlacementTarget = fe;
            menu.IsOpen = true;
        }

        private void OnDiscoveredMenu(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not DiscoveredPeer peer)
                return;

            var menu = new ContextMenu();
            // An ID item is offered only for peers that reported an ID; the IP item below is
            // always offered and uses the peer's own port.
            if (!string.IsNullOrWhiteSpace(peer.Id))
            {
                var idItem = new MenuItem { Header = LocalizationManager.T("L_Connect", "اتصال") + " — " + peer.Id };
                var targetId = peer.Id;
                idItem.Click += (_, _) =>
                {
                    ConnectBox.Text = targetId;
                    ConnectTo(targetId);
                };
                menu.Items.Add(idItem);
            }

            var ipItem = new MenuItem { Header = LocalizationManager.T("L_Connect", "اتصال") + " — " + peer.Ip };
            ipItem.Click += (_, _) => ConnectDirectIp(peer.Ip, peer.Port);
            menu.Items.Add(ipItem);
            menu.Items.Add(new Separator());
            // The peer is carried in the menu item's Tag, and the menu item itself is passed to
            // OnAddDiscovered as the sender.
            var addItem = new MenuItem { Header = LocalizationManager.T("L_Add", "افزودن"), Tag = peer };
            addItem.Click += (s, _) => OnAddDiscovered(s, new RoutedEventArgs());
            menu.Items.Add(addItem);
            menu.PlacementTarget = fe;
            menu.IsOpen = true;
        }

        private void OnContactIdClick(object sender, MouseButtonEventArgs e)
        {
            // Clicking a contact ID only fills ConnectBox; it does not start a connection.
            if (sender is FrameworkElement fe && fe.Tag is string id)
                ConnectBox.Text = id;
        }

        private void OnDiscoveredIpClick(object sender, MouseButtonEventArgs e)
        {
            // Unlike the contact ID click, this handler reads the peer from DataContext and
            // connects at once, bypassing the ID and self-connection checks in ConnectTo.
            if (sender is FrameworkElement fe && fe.DataContext is DiscoveredPeer peer)
            {
                ConnectBox.Text = peer.Ip;
                ConnectDirectIp(peer.Ip, peer.Port);
            }
        }

        private void OnToggleTheme(object sender, RoutedEventArgs e)
        {
            // Toggle returns the new theme, and its enum name is stored so it can be restored
            // later.
            var theme = ThemeManager.Toggle();
            _book.Data.Theme = theme.ToString();
            _book.Save();
            UpdateThemeButton();
        }

        private void UpdateThemeButton()
        {
            // The button shows a sun in dark mode and a moon otherwise.
            ThemeToggleButton.Content = ThemeManager.Current == AppTheme.Dark ? "☀" : "🌙";
        }

        private void OnClearLog(object sender, RoutedEventArgs e)
        {
            // Both the stored log and the visible text box are cleared, so they stay in step.
            AppLog.Clear();
            LogBox.Clear();
        }

        private void OnCopyLog(object sender, RoutedEventArgs e)
        {
            // The status message is shown only when the clipboard write reports success.
            if (TrySetClipboardText(LogBox.Text))
                SetStatus("لاگ کپی شد.", _client?.IsConnected == true);
        }

        private void OnDefaultQualityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged can fire before the value label exists, so the handler returns until it
            // does.
            if (DefaultQualityValue == null)
                return;
            // The cast truncates toward zero. Example: 72.8 is shown as 72.
            DefaultQualityValue.Text = ((int)DefaultQualitySlider.Value).ToString();
        }

        private void OnAutoQualityChanged(object sender, RoutedEventArgs e)
        {
            if (AutoQualityCheck == null)
                return;
            var auto = AutoQualityCheck.IsChecked == true;
            _book.Data.AutoQualityEnabled = auto;
            // The static default affects session windows opened after this change.
            RemoteSessionWindow.AutoQualityDefault = auto;
            // Saving is skipped until the UI is ready, so setting the checkbox while settings load
            // does not write them back.
            if (_uiReady)
                _book.Save();
            // With automatic quality on, the sliders are only dimmed, not disabled.
            if (DefaultQualitySlider != null)
                DefaultQualitySlider.Opacity = auto ? 0.55 : 1d;
            if (DefaultFpsSlider != null)
                DefaultFpsSlider.Opacity = auto ? 0.55 : 1d;
        }

        private void OnDefaultFpsChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (DefaultFpsValue == null)
                return;
            DefaultFpsValue.Text = ((int)DefaultFpsSlider.Value).ToString();
        }

        private void OnCodecChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_uiReady)
                return;
            if (CodecHint == null)
                return;
            // The hint is shown only for the second codec entry, which OnSaveDisplaySettings
            // stores as "H264".
            CodecHint.Visibility = CodecCombo.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RefreshAdminButton()
        {
            var serviceRunning = PrivilegeContext.IsServiceRunning();
            var isAdmin = App.IsAdministrator();
            // A running system service takes precedence over the process being elevated. The
            // lowest state, a normal process, gets the warning color.
            if (serviceRunning)
            {
                AdminButtonText.Text = "دسترسیِ کامل";
                AdminButton.ToolTip = "سرویسِ سیستمیِ PeldeNor فعال است: پنجره‌های مدیر (Device Manager، برنامه‌های حسابداری و ...) و حتی کادرِ UAC از راه دور قابلِ کنترل‌اند.";
                AdminButton.Foreground = (Brush)Application.Current.Resources["OnlineBrush"];
                return;
            }

            if (isAdmin)
            {
                AdminButtonText.Text = "مدیر";
                AdminButton.ToolTip = "با دسترسیِ مدیر اجراست: پنجره‌ها و برنامه‌های مدیر از راه دور قابلِ کنترل‌اند.\nبرای کنترلِ خودِ کادرِ UAC، برنامه را «برای همه‌ی کاربران» نصب کنید (سرویس).";
                AdminButton.Foreground = (Brush)Application.Current.Resources["OnlineBrush"];
                return;
            }

            AdminButtonText.Text = "اجرا به‌عنوانِ مدیر";
            AdminButton.ToolTip = "الان با دسترسیِ عادی اجراست: پنجره‌ها و برنامه‌هایی که با دسترسیِ مدیر باز شده‌اند (Device Manager، برخی نرم‌افزارهای حسابداری و ...) از راه دور کلیک نمی‌گیرند.\nکلیک کنید تا برنامه با دسترسیِ مدیر دوباره اجرا شود.";
            AdminButton.Foreground = (Brush)Application.Current.Resources["WarnBrush"];
        }

        private void OnAdminButton(object sender, RoutedEventArgs e)
        {
            var serviceRunning = PrivilegeContext.IsServiceRunning();
            var isAdmin = App.IsAdministrator();
            // The dialog mode follows the same precedence as RefreshAdminButton: service, then
            // elevated, then request.
            var mode = serviceRunning
                ? ElevationDialogMode.Service
                : isAdmin ? ElevationDialogMode.Elevated : ElevationDialogMode.Request;
            var dlg = new ElevationDialog(mode, _book.Data.RunAsAdmin) { Owner = this };
            var accepted = dlg.ShowDialog() == true;
            // The button is refreshed whatever the dialog result, since the privilege state may
            // have changed while the dialog was open.
            RefreshAdminButton();
            // Only an accepted request from a non-elevated process leads to a restart.
            if (mode != ElevationDialogMode.Request || !accepted)
                return;
            // The choice is saved before the restart, so the new elevated process starts with it.
            SetRunAsAdmin(dlg.AlwaysElevated);
            ((App)Application.Current).RestartElevated();
        }

        private void SetRunAsAdmin(bool value)
        {
            _book.Data.RunAsAdmin = value;
            try
            {
                _book.Save();
            }
            catch
            {
            }

            // The flag makes OnRunAsAdminChanged ignore this programmatic check. Otherwise that
            // handler would save again and could open a second elevation dialog.
            _runAsAdminUiUpdating = true;
            try
            {
                RunAsAdminCheck.IsChecked = value;
            }
            finally
            {
                _runAsAdminUiUpdating = false;
            }
        }

        private void OnRunAsAdminChanged(object sender, RoutedEventArgs e)
        {
            // Events before the window has loaded, and events from SetRunAsAdmin, are ignored.
            if (!IsLoaded || _runAsAdminUiUpdating)
                return;
            _book.Data.RunAsAdmin = RunAsAdminCheck.IsChecked == true;
            try
            {
                _book.Save();
            }
            catch
            {
            }

            // Turning the option on in a non-elevated process offers a restart. If the dialog is
            // declined, the preference stays saved as on. Turning it off only saves.
            if (_book.Data.RunAsAdmin && !App.IsAdministrator())
            {
                var dlg = new ElevationDialog(ElevationDialogMode.Request, true) { Owner = this };
                if (dlg.ShowDialog() == true)
                {
                    SetRunAsAdmin(dlg.AlwaysElevated);
                    ((App)Application.Current).RestartElevated();
                }
            }
        }

        private void OnSaveDisplaySettings(object sender, RoutedEventArgs e)
        {
            _book.Data.DefaultQuality = (int)DefaultQualitySlider.Value;
            _book.Data.DefaultFps = (int)DefaultFpsSlider.Value;
            // The second size entry means actual size; any other selection stores false.
            _book.Data.DefaultActualSize = DefaultSizeCombo.SelectedIndex == 1;
            _book.Data.DefaultFullscreen = DefaultFullscreenCheck.IsChecked == true;
            // Static defaults are updated here, so later session windows use these settings
            // without reloading the file.
            RemoteSessionWindow.DefaultOpenFullscreen = _book.Data.DefaultFullscreen;
            RemoteSessionWindow.DefaultOpenActualSize = _book.Data.DefaultActualSize;
            _book.Data.OpenSessionsInTabs = OpenInTabsCheck.IsChecked == true;
            SessionTabs.Enabled = _book.Data.OpenSessionsInTabs;
            _book.Data.ShowTransferWindow = ShowTransferWindowCheck.IsChecked == true;
            FileTransferWindow.AutoShowWindow = _book.Data.ShowTransferWindow;
            _book.Data.RunAsAdmin = RunAsAdminCheck.IsChecked == true;
            _book.Data.DefaultCodec = CodecCombo.SelectedIndex == 1 ? "H264" : "Jpeg";
            // The speed limit is stored first and applied to the listener only after the save
            // returns.
            _book.Data.FileSpeedLimit = CurrentFileSpeedLimit();
            _book.Data.ScreenshotPath = ScreenshotPathBox.Text.Trim();
            _book.Save();
            _listener.FileSpeedLimit = _book.Data.FileSpeedLimit;
            MessageBox.Show("تنظیمات نمایش ذخیره شد.");
        }

        private void OnBrowseScreenshotPath(object sender, RoutedEventArgs e)
        {
            // The dialog starts in the Pictures folder when no path is set, otherwise in the
            // current path.
            var dlg = new OpenFolderDialog
            {
                Title = "انتخاب پوشه‌ی ذخیره‌ی اسکرین‌شات",
                InitialDirectory = string.IsNullOrWhiteSpace(ScreenshotPathBox.Text)
                    ? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
                    : ScreenshotPathBox.Text
            };
            // Cancelling leaves the existing path unchanged.
            if (dlg.ShowDialog(this) == true)
                ScreenshotPathBox.Text = dlg.FolderName;
        }

        private void OnNetworkAddressChanged(object? sender, EventArgs e)
        {
            // Each address-change event gets a new token. Swapping it in cancels the token of the
            // previous pending refresh, so a burst of events ends with one live delayed refresh.
            var cts = new CancellationTokenSource();
            // Interlocked.Exchange keeps the swap atomic if events arrive at the same time.
            Interlocked.Exchange(ref _ipChangeDebounce, cts)?.Cancel();
            _ = Task.Run(() => RefreshLocalIpsAfterDelayAsync(cts.Token));
        }
    }
}
