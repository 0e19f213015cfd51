/*
 * Startup wiring and server connection for the main window. OnLoaded loads the settings book
 * first, copies its values into controls and into static hooks on other classes, then wires the
 * session listener, the discovery service and the log and network events, and finally starts
 * connecting to the server and the background loops. RebuildGroups turns the book's contacts and
 * groups into view models, reusing contact view models so their online state survives.
 * ConnectToServerAsync picks whether gateways or the internet server are tried first, based on the
 * stored route priority. ConnectViaInternetAsync replaces the rendezvous client, registers, and
 * saves the returned identity.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using RemoteDesk.Client.Services;
using RemoteDesk.Client.Session;
using RemoteDesk.Shared;
using RemoteDesk.Shared.Gateway;

namespace RemoteDesk.Client
{
    public partial class MainWindow : Window
    {
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The service host stays where App put it (off-screen) until it hides.
            if (!App.IsServiceHost) CenterOnCurrentMonitor();
            // Load must run before anything below reads _book.Data. CenterOnCurrentMonitor is the
            // only step allowed to come before it.
            _book.Load();
            if (App.IsServiceHost) ApplyServiceHostOverrides();
            else ApplyMachineIdentity();
            // Queued at ApplicationIdle, so the removal offer appears only after the load handler
            // and the pending layout work have finished.
            Dispatcher.BeginInvoke(new Action(OfferOldInstallRemoval), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            // One-time migration guarded by its flag. A failed save is swallowed, so the flag is
            // not kept on disk and the migration runs again on the next launch.
            if (!_book.Data.StableQualityMigrated) { _book.Data.StableQualityMigrated = true; _book.Data.AutoQualityEnabled = false; try { _book.Save(); } catch { } }
            RemoteSessionWindow.AutoQualityDefault = _book.Data.AutoQualityEnabled;
            SecureChannel.AllowInsecureCompat = _book.Data.AllowInsecureCompat;
            SecureChannel.InsecureApproval = AskInsecureContinue;
            // Both the fixed rendezvous host and the configured server URL are registered as
            // strict TLS hosts. ConnectViaInternetAsync registers the URL again when it connects.
            TlsTrust.AddStrictHost("rendezvous.example");
            TlsTrust.AddStrictHost(_book.Data.ServerUrl);

            StartNewsFeed();
            // Only the exact string "Light" selects the light theme, and only "En" selects
            // English. Null, empty or any other value falls back to Dark and Fa.
            ThemeManager.Apply(_book.Data.Theme == "Light" ? AppTheme.Light : AppTheme.Dark);
            UpdateThemeButton();
            LocalizationManager.Apply(_book.Data.Language == "En" ? AppLanguage.En : AppLanguage.Fa);
            LocalizationManager.ApplyDirection(this);
            // The button shows the language it switches to, not the current one.
            LangToggleButton.Content = LocalizationManager.Current == AppLanguage.Fa ? "EN" : "فا";
            LogBox.Text = AppLog.Dump();
            // The existing log is copied first, and later lines are then appended. The handler
            // posts to the dispatcher because AppLog may raise LineAdded from any thread.
            AppLog.LineAdded += line => Dispatcher.BeginInvoke(new Action(() =>
            {
                LogBox.AppendText(line + Environment.NewLine);
                LogBox.ScrollToEnd();
            }));
            AppLog.Log("APP", "برنامه بالا آمد.");

            // An empty name, a whitespace name or the stored placeholder string is replaced by the
            // system default name and saved at once.
            if (string.IsNullOrWhiteSpace(_book.Data.MyDisplayName) || _book.Data.MyDisplayName == "کاربر جدید")
            {
                _book.Data.MyDisplayName = SystemIdentity.DefaultDisplayName();
                _book.Save();
            }
            DisplayNameBox.Text = _book.Data.MyDisplayName;
            ServerUrlBox.Text = _book.Data.ServerUrl;
            LoadGatewayUi();
            // The flag is raised only while the box is set from stored data, so a change handler
            // that reads it can ignore this programmatic change.
            _forceRelayUiUpdating = true;
            ForceRelayCheck.IsChecked = _book.Data.ForceRelay;
            _forceRelayUiUpdating = false;

            // Every block is logged. It is reported to the server only when a rendezvous client
            // exists, and the report task is not awaited.
            ClientGuard.Blocked += (ip, kind) =>
            {
                AppLog.Log("SECURITY", $"🛡 IP‌ِ {ip} به‌مدتِ {ClientGuard.BanMinutes} دقیقه مسدود شد ({kind}).");
                _client?.ReportAbuseAsync(ip, kind);   // اطلاعِ سرور
            };
            // Any key other than "cursor" or "clipboard" returns null, so the session window gets
            // no stored value for it.
            RemoteSessionWindow.LoadPreference = key => key switch
            {
                "cursor" => _book.Data.ShowRemoteCursor,
                "clipboard" => _book.Data.SyncClipboard,
                _ => null,
            };
            RemoteSessionWindow.SavePreference = (key, on) =>
            {
                // Writes and saves only when the key is known and the value actually changed.
                // Unknown keys and unchanged values return without touching disk. Save failures
                // are ignored.
                if (key == "cursor" && _book.Data.ShowRemoteCursor != on) _book.Data.ShowRemoteCursor = on; else if (key == "clipboard" && _book.Data.SyncClipboard != on) _book.Data.SyncClipboard = on; else return;
                try { _book.Save(); } catch { }
            };
            RemoteSessionWindow.LoadAutoPastePreference = () => _book.Data.AutoPasteFiles;
            RemoteSessionWindow.SaveAutoPastePreference = on =>
            {
                // Same pattern as SavePreference: the book is saved only when the value changes.
                if (_book.Data.AutoPasteFiles == on) return;
                _book.Data.AutoPasteFiles = on;
                try { _book.Save(); } catch { }
            };
            DefaultPortBox.Text = _book.Data.DefaultListenPort.ToString();
            RefreshLocalIpDisplay(false);
            UpdateAccountButton();

            _security = new AccessSecurity(_book.Data.Access);
            InteractiveCheck.IsChecked = _book.Data.Access.InteractiveApproval;
            InsecureCompatCheck.IsChecked = _book.Data.AllowInsecureCompat;
            ApplyDiagnosticMode();

            // دکمهٔ اجرای با سطح دسترسی بالا — از سرویس آگاهی؛ خودش پنهان/نمایان می‌شود.
            try { RefreshAdminButton(); } catch (Exception ex) { AppLog.Log("APP", "RefreshAdminButton: " + ex.Message); }

            // گذرواژه‌ی ثابت
            FixedPwEnableCheck.IsChecked = _book.Data.Access.FixedPasswordEnabled;
            FixedPwBox.Password = _book.Data.Access.FixedPassword;
            FixedPwConfirmBox.Password = _book.Data.Access.FixedPassword;

            // حالت سرور/کیوسک (کنسول) + شاخه‌ی عملیاتیِ به‌روزرسانی
            try { RefreshUnattendedUi(); } catch (Exception ex) { AppLog.Log("APP", "RefreshUnattendedUi: " + ex.Message); }

            RandomPwText.Text = _security.RandomPassword;
            AutoQualityCheck.IsChecked = _book.Data.AutoQualityEnabled;
            DefaultQualitySlider.Value = _book.Data.DefaultQuality;
            DefaultFpsSlider.Value = _book.Data.DefaultFps;
            DefaultQualityValue.Text = _book.Data.DefaultQuality.ToString();
            DefaultFpsValue.Text = _book.Data.DefaultFps.ToString();
            // Index 1 means actual size and index 0 means the default size.
            DefaultSizeCombo.SelectedIndex = _book.Data.DefaultActualSize ? 1 : 0;
            DefaultFullscreenCheck.IsChecked = _book.Data.DefaultFullscreen;
            RemoteSessionWindow.DefaultOpenFullscreen = _book.Data.DefaultFullscreen;
            RemoteSessionWindow.DefaultOpenActualSize = _book.Data.DefaultActualSize;
            OpenInTabsCheck.IsChecked = _book.Data.OpenSessionsInTabs;
            SessionTabs.Enabled = _book.Data.OpenSessionsInTabs;
            ShowTransferWindowCheck.IsChecked = _book.Data.ShowTransferWindow;
            FileTransferWindow.AutoShowWindow = _book.Data.ShowTransferWindow;
            QualitySettings.Refresh(_book.Data);
            LoadQualityUi();

            // try/finally resets the guard flag even if a change handler throws while IsChecked is
            // being set.
            _runAsAdminUiUpdating = true;
            try
            {
                RunAsAdminCheck.IsChecked = _book.Data.RunAsAdmin;
            }
            finally
            {
                _runAsAdminUiUpdating = false;
            }
            // Only "H264" selects index 1. Any other stored codec selects index 0, and the hint is
            // shown only for index 1.
            CodecCombo.SelectedIndex = _book.Data.DefaultCodec == "H264" ? 1 : 0;
            CodecHint.Visibility = CodecCombo.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            SelectFileSpeed(_book.Data.FileSpeedLimit);
            SelectNetMode(_book.Data.Proxy.GetEffectiveMode());
            ProxyHostBox.Text = _book.Data.Proxy.Host;
            ProxyPortBox.Text = _book.Data.Proxy.Port.ToString();
            ProxyUserBox.Text = _book.Data.Proxy.Username;
            ProxyPassBox.Password = _book.Data.Proxy.Password;
            ScreenshotPathBox.Text = _book.Data.ScreenshotPath;
            ConnectBox.Text = _book.Data.LastConnectTarget;
            RefreshHistoryList();
            RefreshRecentTiles();
            RefreshConnReportTiles();
            RefreshReports();

            // ثبتِ وقایع — برنامه شروع شد.
            EventLogService.Instance.LogSimple("AppStart", "", "", "Local", "", null);

            // The stored proxy is handed to HttpFactory before the route is evaluated and before
            // any server connection is made.
            HttpFactory.CurrentProxy = _book.Data.Proxy;

            // با عوض شدنِ مسیر (شبکه/پروکسی) نوار نشان داده شود و درستیِ آدرس آزمایش شود.
            NetworkRoute.RouteChanged += _ => Dispatcher.BeginInvoke(new Action(() =>
            {
                // RouteChanged may fire off the UI thread, so both updates are posted to the
                // dispatcher. Here the IP display is refreshed with true, while the startup call
                // passes false.
                UpdateNetRouteText();
                RefreshLocalIpDisplay(true);
            }));
            UpdateNetRouteText();
            NetworkRoute.SetServer(_book.Data.ServerUrl);
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;

            // نسخه‌ی نصب از روی فایل برنامه خوانده می‌شود.
            try
            {
                var asm = typeof(App).Assembly;
                string loc = asm.Location;
                string ver = "1.0.0";
                if (!string.IsNullOrEmpty(loc) && File.Exists(loc))
                {
                    var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(loc);
                    if (!string.IsNullOrEmpty(fvi.FileVersion)) ver = fvi.FileVersion!;
                }
                else
                {
                    var v = asm.GetName().Version;
                    if (v != null) ver = $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";
                }
                VersionText.Text = "v" + ver;
                HeaderVersionText.Text = "v" + ver;
                AppLog.Log("APP", "نسخه‌ی برنامه: " + ver);
            }
            catch (Exception vex) { AppLog.Log("APP", "خطا در خواندن نسخه: " + vex.Message); }

            // شروع گوش‌دادن برای جلسات کنترلی (پورت قابل تنظیم)
            try
            {
                // Dispatcher.Invoke is synchronous, so the listener's thread waits until the
                // message has been logged and shown as status.
                _listener.Log += m => Dispatcher.Invoke(() =>
                {
                    AppLog.Log("HOST", m);
                    SetStatus("جلسه: " + m, _client?.IsConnected == true);
                });
                // A null _security makes every password hash invalid.
                _listener.PasswordValidator = hash => _security?.IsPasswordValid(hash) ?? false;
                // On success the matched password is returned, otherwise null. DirectId is passed
                // as both identifiers.
                _listener.DirectProofValidator = (nonce, proof) => _security != null && _security.VerifyProof(nonce, PasswordHasher.DirectId, PasswordHasher.DirectId, proof, out var pw) ? pw : null;
                _listener.AuthSecretForToken = AuthSecretForToken;
                // Rejects at once unless interactive approval is on. Otherwise it shows a
                // non-modal dialog on the UI thread and blocks the calling thread on the event for
                // up to 50 seconds. A timeout counts as rejection. The handler must be called off
                // the UI thread: on it, the wait would block the dispatcher that the dialog needs,
                // so it would always time out.
                _listener.ApprovalHandler = (viewer, machine, endpoint) =>
                {
                    if (_security == null || !_security.InteractiveApproval) { AppLog.Log("FLOW", "اتصالِ مستقیم از " + endpoint + " رد شد — تأییدِ دستی خاموش است."); return false; }
                    bool approved = false;
                    var done = new System.Threading.ManualResetEventSlim(false);
                    Dispatcher.Invoke(() =>
                    {
                        var dlg = new ApprovalWindow(string.IsNullOrWhiteSpace(viewer) ? machine : viewer, endpoint, 45);
                        // The owner is set only when this window is loaded and visible, so a
                        // hidden service host still gets an unowned dialog.
                        if (IsLoaded && IsVisible) dlg.Owner = this;
                        // The result is read from the dialog only when it closes, however it was
                        // closed, and then the waiting thread is released.
                        dlg.Closed += (_, _) => { approved = dlg.Approved; done.Set(); };
                        dlg.Show();
                    });
                    if (!done.Wait(TimeSpan.FromSeconds(50))) { AppLog.Log("FLOW", "تأییدِ اتصالِ مستقیم از " + endpoint + " بی‌پاسخ ماند."); return false; }
                    AppLog.Log("FLOW", "اتصالِ مستقیم از " + endpoint + (approved ? " تأیید شد." : " رد شد."));
                    return approved;
                };
                ConnectedList.ItemsSource = _connected;
                PendingList.ItemsSource = _pending;
                // Rows, history, password rotation and pending cards follow the listener's sessions.
                _listener.SessionsChanged += CreateActiveSessionsChangedHandler();
                _listener.SessionChat += (session, text) => Dispatcher.Invoke(() => RouteHostChat(session, text));
                _listener.SessionFileProgress += p =>
                {
                    // جلسهٔ داخل برنامه پنجرهٔ انتقال را تغذیه می‌کند؛ میزبانِ سرویس پنجره‌ای ندارد.
                    if (!App.IsServiceHost) FileTransferWindow.Post(p);
                };
                // The speed limit is copied once at startup.
                _listener.FileSpeedLimit = _book.Data.FileSpeedLimit;
                // حالتِ سرور با سرویس هم‌زمان نیست (هر دو روی همان پورت گوش می‌دهند و یکدیگر را کور می‌کنند).
                if (MachineStore.ServerModeBlocksUserHosting)
                {
                    // In server mode only this log line runs and the listener is never started.
                    // Any exception while wiring or starting is caught and shown as status.
                    AppLog.Log("HOST", "حالتِ سرور فعال است — میزبانی با سرویس است؛ این نسخه گوش نمی‌دهد.");
                }
                else _listener.Start(_book.Data.DefaultListenPort, 20);
            }
            catch (Exception ex) { SetStatus("خطای گوش‌دادن: " + ex.Message, false); }

            // لیست افرادِ پیدا شده در شبکه
            DiscoveredList.ItemsSource = _discovered;
            // Each event replaces the whole discovered list on the UI thread, then refreshes the
            // online markers on the recent tiles.
            _discovery.PeersChanged += peers => Dispatcher.Invoke(() =>
            {
                _discovered.Clear();
                foreach (var p in peers) _discovered.Add(p);
                RefreshRecentTilesOnlineStatus();
            });
            // گیت‌وی‌هایی که در شبکه اعلام می\u200Cکنند
            _discovery.GatewayAnnounced += GatewayMode.OnAnnouncement;
            // Gateway discoveries are posted asynchronously, unlike the synchronous peer update
            // above.
            GatewayMode.Discovered += found => Dispatcher.BeginInvoke(() => OnGatewayDiscovered(found));

            // Started after the listener so it advertises the port actually bound.
            _discovery.Start(_book.Data.MyDisplayName, _listener.ActualPort);

            GroupsList.ItemsSource = _groups;
            RecentTilesList.ItemsSource = _recentTiles;
            RebuildGroups();

            AutoConnectCheck.IsChecked = _book.Data.AutoConnectServer;
            SetServerUi(false, "قطع");

            // اجرای خودکار با ویندوز — فقط بار اول فعال می‌شود
            if (!_book.Data.AutoStartInitialized)
            {
                // Enabled only on the first run. The flag is set and saved even if enabling
                // failed, so a failed attempt is not retried.
                try { AutoStart.SetEnabled(true); } catch { }
                _book.Data.AutoStartInitialized = true;
                _book.Save();
            }
            AutoStartCheck.IsChecked = AutoStart.IsEnabled();
            // When autostart is machine-wide, the checkbox is disabled and a tooltip explains why.
            if (AutoStart.IsMachineWide()) { AutoStartCheck.IsEnabled = false; AutoStartCheck.ToolTip = "اجرای خودکار برای همه\u200Cی کاربرانِ این سیستم توسطِ نصب\u200Cکننده فعال شده است."; }

            // The connection attempt is not awaited, so loading finishes without waiting for the
            // server.
            if (_book.Data.AutoConnectServer) _ = ConnectToServerAsync();

            StartReconnectLoop();
            StartUpdateWatch();
            // Set only after every control has been filled from the book.
            _uiReady = true;
            SetReportView(false);
        }

        // ── گروه‌ها و مخاطبین ──

        // گروه‌های دفترچه + مخاطبین‌شان را با نگه داشتنِ شیءِ VM‌ها (تا وضعیتِ حضور حفظ شود) بازسازی می‌کند.
        private void RebuildGroups()
        {
            // Creates missing contact view models first. Existing ones are reused, so their online
            // state is kept. Group view models are rebuilt from scratch on each call.
            foreach (var c in _book.Data.Contacts) GetOrCreateContactVm(c.Id, c.Name);
            _groups.Clear();
            var byId = new Dictionary<string, GroupVm>();
            // A duplicated group id keeps only the last group with that id.
            foreach (var g in _book.Data.Groups) byId[g.Id] = new GroupVm(g.Name, g.Id);
            foreach (var c in _book.Data.Contacts)
            {
                if (!_contactVms.TryGetValue(c.Id, out var vm)) continue;
                // A contact appears under each group it lists. Group ids with no matching group
                // are skipped.
                foreach (var gid in c.GroupIds) if (byId.TryGetValue(gid, out var g)) g.Contacts.Add(vm);
            }
            foreach (var g in _book.Data.Groups)
            {
                var vm = byId[g.Id];
                // Groups are placed in book order. If the parent id is unknown, the group becomes
                // top-level. Example: A (no parent), B (parent A) and C (parent missing) give
                // top-level [A, C], with B under A.
                if (!string.IsNullOrEmpty(g.ParentId) && byId.TryGetValue(g.ParentId, out var parent))
                    parent.SubGroups.Add(vm); else _groups.Add(vm);
            }
            if (UngroupedList != null)
            {
                var ungrouped = new List<ContactVm>();
                foreach (var c in _book.Data.Contacts)
                    if (c.GroupIds.Count <= 0 && _contactVms.TryGetValue(c.Id, out var vm)) ungrouped.Add(vm);
                UngroupedList.ItemsSource = ungrouped;
                ApplyContactFilter();   // the fresh list needs the search filter again
                if (UngroupedExpander != null) UngroupedExpander.Visibility = ungrouped.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            // Presence is reapplied so view models created in this pass get their online state.
            ApplyPresence();
        }

        private ContactVm GetOrCreateContactVm(string id, string name)
        {
            // The name is used only when the view model is created. An existing view model keeps
            // its current name.
            if (!_contactVms.TryGetValue(id, out var vm)) { vm = new ContactVm(id, name); _contactVms[id] = vm; }
            return vm;
        }

        private void ApplyPresence()
        {
            // Each contact is online exactly when its id is in _onlineIds.
            foreach (var vm in _contactVms.Values) vm.IsOnline = _onlineIds.Contains(vm.Id);
        }

        private void OnSaveServerUrl(object sender, RoutedEventArgs e)
        {
            _book.Data.ServerUrl = ServerUrlBox.Text.Trim();
            // The URL is saved as entered, even if empty. The port is saved only if it parses to a
            // value from 1 to 65535, so "70000" or "abc" silently keeps the old port. The listener
            // is not restarted here.
            if (int.TryParse(DefaultPortBox.Text.Trim(), out var p) && p > 0 && p < 65536) _book.Data.DefaultListenPort = p;
            _book.Save();
            SetStatus(LocalizationManager.T("L_SaveAddress", "آدرس ذخیره شد."), _client?.IsConnected == true);
        }

        private async void OnConnectToServer(object sender, RoutedEventArgs e)
        {
            // The flag is cleared before connecting because the user asked to go online.
            _userWentOffline = false;
            await ConnectToServerAsync();
        }

        private async Task ConnectToServerAsync()
        {
            // حالتِ سرور: «این سیستم» را سرویسِ هسته نگه می‌دارد؛ رویِ همین پورت دوبار گوش دادن غلط است.
            if (MachineStore.ServerModeBlocksUserHosting)
            {
                // In server mode the service's heartbeat id is shown and no connection is made.
                // The status is marked as connected.
                var hb = MachineStore.ReadServiceHeartbeat();
                if (!string.IsNullOrEmpty(hb.Id)) { MyIdText.Text = FormatId(hb.Id); MyIdText.Tag = hb.Id; }
                SetStatus("حالتِ سرور: اتصال و میزبانی توسطِ سرویس انجام می‌شود.", true);
                return;
            }
            var url = ServerUrlBox.Text.Trim();
            // An empty URL returns before anything is saved.
            if (string.IsNullOrWhiteSpace(url)) { SetStatus("آدرس سرور را وارد کنید.", false); return; }
            _book.Data.MyDisplayName = DisplayNameBox.Text.Trim();
            _book.Data.ServerUrl = url;
            _book.Save();

            // در حینِ اتصالِ جاری فرمانِ تازه (تعویضِ مسیر) نادیده گرفته می‌شود — بعدِ پایان، نتیجه‌ی همان دکمه می‌آید.
            if (_routeConnecting) return;
            // The name and URL are saved before this guard, so a click during a running attempt
            // still persists them. finally releases the guard even if a connection attempt throws.
            _routeConnecting = true;
            try
            {
                // The stored integer is cast straight to the priority enum.
                var route = (GatewayRoutePriority)_book.Data.GatewayRoute;
                bool forced = GatewayMode.ForcedGatewayPresent(_book.Data);
                var preferred = GatewayMode.PreferredCandidates(_book.Data);
                // گیت\u200Cویِ واقعی (مدیریت سپرده، دارای هویت) فقط در «گیت\u200Cوی» و «اجباری» ترجیح دارد.
                if (preferred.Count > 0 && (forced || route == GatewayRoutePriority.GatewayFirst))
                {
                    // A successful gateway returns early. A failure falls through to the internet,
                    // even when the gateway is forced.
                    if (await TryConnectGatewayAsync(preferred)) return;
                    if (forced) AppLog.Log("GATEWAY", "گیت\u200Cویِ اجباری پاسخ نداد/تأیید نشد — اتصال از اینترنت.");
                }
                // هر نوع اتصالِ اینترنتی (از جمله گیت\u200Cویِ نشان\u200Cداده در سامانه که با هویت نگه\u200Cداشته می\u200Cشود).
                if (await ConnectViaInternetAsync(url) || route == GatewayRoutePriority.InternetOnly) return;
                // Reached only when the internet attempt failed and the route is not InternetOnly.
                // Example: GatewayFirst with no preferred candidates goes to the internet first,
                // then to the full candidate list.
                var all = GatewayMode.Candidates(_book.Data, _book.Data.GatewayCredentials.Count > 0);
                if (all.Count > 0) { AppLog.Log("GATEWAY", "اتصال به rendezvous.example ممکن نشد — امتحانِ گیت\u200Cویِ سازمانی ..."); await TryConnectGatewayAsync(all); }
            }
            finally { _routeConnecting = false; }
        }

        /// <summary>
        /// Returns true only after a successful registration. Any exception sets the error status
        /// and returns false.
        /// </summary>
        private async Task<bool> ConnectViaInternetAsync(string url)
        {
            try
            {
                SetServerUi(false, "در حال اتصال ...");
                _client?.DisposeAsync();
                NetworkRoute.SetServer(url);
                TlsTrust.AddStrictHost(url);
                // پیش از ثبت، سریع\u200Cترین مسیرِ فعلی انتخاب و آموخته می\u200Cشود (نتیجه نیز لاگ می\u200Cشود).
                try { await NetworkRoute.EvaluateAsync("اتصال به سرور"); } catch (Exception rex) { AppLog.Log("NET", "انتخابِ مسیر ناموفق بود: " + rex.Message); }
                UpdateNetRouteText();
                // The new client replaces the old one, and the gateway fields are cleared so state
                // reflects the internet path. Events are wired before registering, so events
                // raised during registration are received.
                _client = new RendezvousClient(url, _book.Data.Proxy);
                _viaGateway = false;
                _gatewayAddress = null;
                WireClientEvents(_client);
                var r = await _client.ConnectAndRegisterAsync(_book.Data.MyId, _book.Data.MySecret, _book.Data.MyDisplayName, _listener.ActualPort);
                if (r.Success)
                {
                    // A new id is persisted together with its secret. Otherwise only the id is
                    // saved and the stored secret is kept.
                    if (r.IsNewId && !string.IsNullOrEmpty(r.Secret))
                    {
                        PersistIdentity(r.Id, r.Secret);   // شناسه + کلید بی‌ابهام: شناسه بدون کلید دیگر معتبر نیست
                        AppLog.Log("ID", "شناسه‌ی جدید از سرور دریافت شد: " + r.Id);
                    }
                    else { _book.Data.MyId = r.Id; _book.Save(); }
                    MyIdText.Text = FormatId(r.Id);
                    MyIdText.Tag = r.Id;
                    // آنچه سرور تأیید کرده؛ هربار به‌روز می‌شود تا با تغییر نام در همین اجرا هم‌خوان بماند
                    _discovery.SetIdentity(r.Id, _book.Data.MyDisplayName);
                    SetStatus("متصل به سرور", true);
                    SetServerUi(true, "وصل");
                    // A non-empty Error on success is only logged, not treated as failure.
                    if (!string.IsNullOrWhiteSpace(r.Error)) AppLog.Log("ID", r.Error);
                    await ReportLocalAddressesAsync(_client, true);
                    // یک بار در هر اجرا: بررسیِ پاسخ‌های بازخورد
                    if (!_feedbackChecked)
                    {
                        _feedbackChecked = true;
                        // Runs once per process. Eight seconds after the first success, feedback
                        // replies are checked through the dispatcher.
                        _ = Dispatcher.InvokeAsync(async () => { await Task.Delay(TimeSpan.FromSeconds(8)); await CheckFeedbackRepliesAsync(); });
                    }
                    // NAT setup and device linking run in the background and are not awaited.
                    _ = SetupNatAsync();              // در پسِ‌زمینه
                    _ = LinkThisDeviceAsync();        // در پسِ‌زمینه
                    UpdateGatewayStatusText();
                    return true;
                }
                // If the server gave no error text, a default failure message is used.
                SetStatus(r.Error ?? "ثبت‌نام ناموفق بود.", false);
                SetServerUi(false, "قطع");
                return false;
            }
            catch (Exception ex) { SetStatus("خطا: " + ex.Message, false); SetServerUi(false, "قطع"); return false; }
        }
    }
}
