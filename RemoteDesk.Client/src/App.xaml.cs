using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;

namespace RemoteDesk.Client
{
    public partial class App : Application
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDpiAwarenessContext(nint value);
        [DllImport("Shcore.dll", SetLastError = true)]
        private static extern int SetProcessDpiAwareness(int awareness);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDPIAware();
        private static readonly nint DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new(-4);
        private const int PROCESS_PER_MONITOR_DPI_AWARE = 2;

        /// <summary>
        /// Without a Global\ prefix this name lives in the session's local namespace, so each logon
        /// session gets its own GUI instance.
        /// </summary>
        private const string MutexName = "RemoteDeskLite_SingleInstance_v1";

        /// <summary>
        /// The show and exit events carry the current user's SID, so two accounts in one session do
        /// not signal each other's instance. If the SID cannot be read, the names carry no suffix.
        /// </summary>
        private static readonly string AccountSuffix = GetAccountSuffix();
        private static readonly string ShowEventName =
            "RemoteDeskLite_Show_v1" + AccountSuffix;
        private static readonly string ExitForElevatedEventName =
            "RemoteDeskLite_ExitForElevated_v1" + AccountSuffix;

        private static string GetAccountSuffix()
        {
            try
            {
                var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User;
                if (sid != null) return "_" + sid.Value;
            }
            catch { }
            return "";
        }

        private System.Threading.EventWaitHandle? _exitForElevatedEvent;

        private System.Threading.Mutex? _mutex;
        private bool _ownsMutex;
        private System.Threading.EventWaitHandle? _showEvent;
        private TrayIcon? _tray;
        private MainWindow? _main;
        private bool _reallyExit;
        private Services.AgentPipeServer? _agentServer;

        /* پرچم‌های Win32 که حالتِ خطاهای سراسری را تغییر می‌دهند. اگر برنامه بدون سرپرست
           روی نگاشته‌های فایل (فونت‌ها، DLL‌های بازاندازپذیر) نشسته باشد، ویندوز دیالوگ
           «An application requires files which are on this network path which is unavailable…»
           را نشان می‌دهد و تا تأییدِ کاربر اجرا متوقف می‌ماند. این پرچم می‌گوید: هر خطای
           دیسکِ/شبکه\u200Cای به خودِ پروسه (return code) برگردد، نه دیالوگ.         */
        [DllImport("kernel32.dll", SetLastError = false)]
        private static extern uint SetErrorMode(uint uMode);
        private const uint SEM_FAILCRITICALERRORS = 0x0001;
        private const uint SEM_NOOPENFILEERRORBOX = 0x8000;

        /* DPI آگاه، پیش از ساختنِ هر پنجره — کاملاً همین‌جا و اول کار. */
        static App()
        {
            try
            {
                // The value -4 is the per-monitor v2 awareness context. If this call returns
                // false, the Shcore per-monitor level is tried instead. If user32 lacks the
                // export, the call throws and the catch falls back to SetProcessDPIAware.
                if (!SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2))
                    SetProcessDpiAwareness(PROCESS_PER_MONITOR_DPI_AWARE);
            }
            catch
            {
                try { SetProcessDPIAware(); } catch { }
            }
        }

        private static void SuppressWindowsErrorDialogs()
        {
            try
            {
                var prev = SetErrorMode(SEM_FAILCRITICALERRORS | SEM_NOOPENFILEERRORBOX);
                // SetErrorMode has no getter. The first call returns the previous mode, so the
                // second call keeps those earlier bits and adds the two flags instead of
                // overwriting them.
                SetErrorMode(prev | SEM_FAILCRITICALERRORS | SEM_NOOPENFILEERRORBOX);
            }
            catch { }
        }

        private static void LogEnvironment()
        {
            try
            {
                var ver = Environment.OSVersion.Version;
                // Windows 10 and 11 both report major version 10. Only build 22000 and later is
                // labelled Windows 11.
                string name =
                    ver.Major == 10 && ver.Build >= 22000 ? "Windows 11" :
                    ver.Major == 10 ? "Windows 10/Server" :
                    ver.Major == 6 && ver.Minor == 3 ? "Windows 8.1/Server 2012 R2" :
                    ver.Major == 6 && ver.Minor == 2 ? "Windows 8/Server 2012" :
                    ver.Major == 6 && ver.Minor == 1 ? "Windows 7/Server 2008 R2" :
                    "نامشخص";
                Services.AppLog.Log("APP",
                    $"{name} ({ver}) · {(Environment.Is64BitOperatingSystem ? "۶۴ بیتی" : "۳۲ بیتی")} · " +
                    $"پروسه {(Environment.Is64BitProcess ? "۶۴ بیتی" : "۳۲ بیتی")} · {Environment.ProcessorCount} هسته · .NET {Environment.Version}");
                // RenderCapability.Tier keeps the tier in its high word, so shifting by 16 gives
                // 0, 1 or 2.
                var tier = System.Windows.Media.RenderCapability.Tier >> 16;
                Services.AppLog.Log("APP", tier == 0
                    ? "⚠ لایه\u200Cی رندرِ WPF = ۰ (کاملاً نرم\u200Cافزاری) — تصویر کندتر خواهد بود."
                    : $"لایه\u200Cی رندرِ WPF = {tier}" + (tier >= 2 ? " (شتاب\u200Cدهیِ کامل)" : " (شتاب\u200Cدهیِ جزئی)"));
            }
            catch { }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            /* ① قبل از هر چیزِ دیگر: خطاهای دیسک/شبکه دیالوگ نشان ندهند. */
            SuppressWindowsErrorDialogs();

            /* ② گاردهای سراسری: هر استثنای هندل‌نشده در لاگ ثبت شود. */
            InstallGlobalExceptionGuards();

            /* ③ مشخصاتِ محیط را در لاگ نگه می‌داریم — یک‌جا، صریح و همیشه. */
            LogEnvironment();

            // Session-agent mode accepts both the "--" and "/" prefixes. Service-host mode accepts
            // only the "--" form.
            IsSessionAgent = e.Args.Any(a =>
                a.Equals("--session-agent", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("/session-agent", StringComparison.OrdinalIgnoreCase));
            IsServiceHost = e.Args.Any(a => a.Equals("--service-host", StringComparison.OrdinalIgnoreCase));
            if (IsServiceHost)
            {
                Services.PrivilegeContext.IsSystemAgent = true;
                Services.AppLog.Log("APP",
                    "اجرا در «حالتِ سرور» (میزبانِ سرویس، SYSTEM) — بدونِ پنجره و tray.");
            }

            if (IsSessionAgent)
            {
                Services.PrivilegeContext.IsSystemAgent = true; /* نقشِ SYSTEM توی همین پروسه هم علامت می‌خورد */
                Services.AppLog.Log("APP",
                    "اجرا در «حالتِ عاملِ نشست» (توسطِ سرویس). پنجره و tray نمایش داده نمی\u200Cشود؛ " +
                    "کنترلِ پنجره\u200Cهای مدیر و دسکتاپِ UAC در دسترس است.");
                /* عامل باید به‌راستی با دسترسیِ SYSTEM اجرا شده باشد؛ اگر نه، در لاگ می‌آید
                   تا تشخیص سریع باشد. */
                try
                {
                    using (var id = System.Security.Principal.WindowsIdentity.GetCurrent())
                        Services.AppLog.Log("AGENT", id.IsSystem
                            ? "عامل واقعاً با دسترسیِ SYSTEM اجرا شده ✅"
                            : $"⚠ عامل با دسترسیِ کاربرِ «{id.Name}» اجرا شده (نه SYSTEM) — پنجره\u200Cهای مدیر و UAC کنترل نمی\u200Cشوند. سرویس را به\u200Cروز کنید.");
                }
                catch { }
                Services.AgentPipeServer.ExitOnDesktopChange =
                    e.Args.Any(a => a.Equals("--exit-on-desktop-change", StringComparison.OrdinalIgnoreCase));
                _agentServer = new Services.AgentPipeServer();
                _agentServer.Start();
            }

            /* Machine-wide install: the per-user copy the shortcut launches into
               hands over to the one that's installed under Program Files — so it
               doesn't matter which one you launch (startup entries being all
               different versions no longer happens). A portable copy is left alone. */
            if (!IsSessionAgent && !IsServiceHost && !IsPortable && TryHandOverToMachineInstall(e.Args))
            {
                Shutdown();
                return;
            }

            /* Each app mode keeps its own instance. The normal GUI can take over the
               tray instance when its saved setting asks for elevation; that takeover
               must not be mistaken for “only one RemoteDesk may ever run”. */
            var mutexName = IsSessionAgent ? "RemoteDeskLite_SingleInstance_v1_Agent"
                          : IsServiceHost  ? "RemoteDeskLite_SingleInstance_v1_ServiceHost"
                          : MutexName;
            _mutex = new System.Threading.Mutex(true, mutexName, out var createdNew);
            // With initiallyOwned true, ownership is granted only when the mutex is newly created.
            // _ownsMutex guards every later ReleaseMutex, because releasing a mutex this thread
            // does not own throws.
            _ownsMutex = createdNew;
            if (!createdNew && !IsSessionAgent && !IsServiceHost
                && Services.PrivilegeContext.IsElevated && TryTakeOverFromRunningInstance())
            {
                // Reusing the flag lets the check below treat a successful takeover like a fresh
                // start.
                createdNew = true;
                Services.AppLog.Log("PRIV",
                    "نسخه\u200Cی عادیِ قبلی بسته شد؛ این نمونه با دسترسیِ مدیر جایش را گرفت.");
            }
            if (!createdNew)
            {
                /* یک نمونه از قبل در حال اجراست — به‌جای روشن کردن نسخهٔ دوم، همان را به جلو بیاور */
                if (!IsSessionAgent && !IsServiceHost)
                    try { System.Threading.EventWaitHandle.OpenExisting(ShowEventName).Set(); } catch { }
                Shutdown();
                return;
            }

            /* A reconnected standard client may receive WM_QUIT; after its window is
               hidden, startup code must not shut down the tray instance accidentally. */
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            if (!IsServiceHost && !IsSessionAgent) /* میزبان و عامل رویدادِ پنجره و کیل ندارند */
            {
                try
                {
                    // With AutoReset, each Set wakes the listener exactly once, so one request
                    // from a second launch shows the window once.
                    _showEvent = new System.Threading.EventWaitHandle(
                        false, System.Threading.EventResetMode.AutoReset, ShowEventName);
                    StartShowListener();
                }
                catch (Exception ex)
                {
                    /* یک محدودیتِ امنیتی (ACL) نباید کلِ برنامه را کیل کند — بدونِ این رویداد ادامه می‌دهیم */
                    Services.AppLog.Log("APP", $"رویدادِ «نمایشِ پنجره» ساخته نشد — برنامه بدونِ آن ادامه می\u200Cدهد: {ex.Message}");
                }
                // Only a non-elevated instance gives way; an elevated one keeps running.
                if (!Services.PrivilegeContext.IsElevated)
                try
                {
                    /* نمونه\u200Cی عادی وقتی چنین رویدادی دریافت کند خودش را کنار می‌کشد تا
                       نمونهٔ تازه با دسترسیِ مدیر جایش را بگیرد. */
                    _exitForElevatedEvent = new System.Threading.EventWaitHandle(
                        false, System.Threading.EventResetMode.AutoReset, ExitForElevatedEventName);
                    var listener = new System.Threading.Thread(() =>
                    {
                        // This listener waits only once. ExitApp ends the process, and OnExit then
                        // releases the mutex the elevated instance is waiting on.
                        if (_exitForElevatedEvent.WaitOne())
                            Dispatcher.Invoke(ExitApp);
                    })
                    { IsBackground = true, Name = "ExitForElevatedListener" };
                    listener.Start();
                }
                catch (Exception ex)
                {
                    Services.AppLog.Log("APP", $"رویدادِ «کنار رفتن برای نسخه\u200Cی مدیر» ساخته نشد — برنامه بدونِ آن ادامه می\u200Cدهد: {ex.Message}");
                }
            }

            base.OnStartup(e);
            Services.AppLog.Log("PRIV", Services.PrivilegeContext.Describe());
            // A viewer's elevation request (HostSession) restarts this app elevated, on the UI thread.
            Session.HostSession.RestartElevated = () => Dispatcher.Invoke(RestartElevated);

            if (IsSessionAgent)
            {
                Services.AppLog.Log("APP", "عامل آماده است — منتظرِ ورودی از نسخه\u200Cی کاربر.");
                return;
            }

            if (IsServiceHost)
            {
                // Lets user instances see that the service host runs (MachineStore.ReadServiceHeartbeat).
                Services.MachineStore.StartServiceHeartbeat();
                /* پنجره بیرون از صفحه ساخته می‌شود و پس از بارگذاری مخفی می‌ماند؛
                   بستنش جز هنگامِ خروجِ واقعی لغو می‌شود. */
                _main = new MainWindow
                {
                    ShowInTaskbar = false,
                    ShowActivated = false,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = -32000,
                    Top = -32000,
                };
                // The window is shown once off-screen so that it loads, then hidden in Loaded.
                // Closing stays cancelled until _reallyExit is set.
                _main.Loaded += (_, _) => _main.Hide(); /* یک بار نمایش داده می‌شود، بعد مخفی */
                _main.Closing += (_, ev) => { if (!_reallyExit) ev.Cancel = true; };
                _main.Show();
                /* قواعد فایروال را همین‌جا مطمئن بساز. */
                _ = Task.Run(EnsureFirewallRules);
                return;
            }

            // This runs after the mutex is held. When elevation is accepted, the mutex has already
            // been released for the new process.
            if (TryElevateOnStartup(e.Args)) return; /* auto-run as administrator was accepted; this instance exits */

            // CheckUpdateAsync is not awaited, so t1 - t0 covers only its synchronous part up to
            // its first await.
            var t0 = Environment.TickCount64;
            _ = CheckUpdateAsync();
            var t1 = Environment.TickCount64;
            _main = new MainWindow();
            var t2 = Environment.TickCount64;
            _main.Closing += OnMainClosing;
            _main.Show();
            var t3 = Environment.TickCount64;
            /* نظارتِ عملکرد: چندصد میلی\u200Cثانیه انتظارِ قابلِ حذفِ UI، پیش از این بدون هیچ اثری در
               لاگ می‌گذشت و ما فقط حدس می‌زدیم «کندی راه‌اندازی از کجاست». */
            Services.AppLog.Log("PERF", $"راه\u200Cاندازیِ پنجره: بررسیِ به\u200Cروزرسانی {t1 - t0}ms، " +
                                        $"ساختِ پنجره {t2 - t1}ms، نمایش {t3 - t2}ms");
            // A declined elevation prompt may already have recreated the tray in
            // RecoverSingleInstance, so it is created here only when still absent.
            if (_tray is null)
                _tray = new TrayIcon(ShowMain, ExitApp);

            /* وضعیتِ انتقالِ فایل در tray نشان داده می‌شود و پایانش با بالون اعلام می‌شود. */
            Session.FileTransferWindow.ActivityChanged += s => _tray?.SetTransferActivity(s);
            Session.FileTransferWindow.AllFinished += (ok, failed) =>
                _tray?.ShowBalloon("PeldeNor — انتقالِ فایل",
                    failed == 0 ? $"انتقالِ فایل تمام شد ({ok} مورد)."
                                : $"انتقالِ فایل تمام شد: {ok} موفق، {failed} ناموفق.");

            /* If autostart is on but its launch line was saved from a portable/dev
               build (or a stale path), re-point it at this exe — so the entry can't
               ever drift from the version that's actually in front of you. */
            Services.AutoStart.RefreshIfEnabled();

            /* قواعدِ فایروال را در پس‌زمینه بررسی و در صورتِ نیاز ترمیم کن. */
            _ = Task.Run(EnsureFirewallRules);
        }

        /// <summary>ترمیمِ خودکارِ دسترسیِ شبکه هنگامِ راه‌اندازی — هم نسخهٔ نصبی هم قابلِ‌حمل.</summary>
        private static void EnsureFirewallRules()
        {
            try
            {
                // Rules are repaired only when reported Missing; any other status leaves them
                // untouched.
                if (Services.FirewallHelper.Check() != Services.FirewallStatus.Missing) return;
                bool admin;
                try
                {
                    using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
                    // IsInRole checks the current token, so an administrator running unelevated
                    // under UAC counts as not admin here.
                    admin = new System.Security.Principal.WindowsPrincipal(id)
                        .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                }
                catch { admin = false; }

                if (!admin)
                {
                    Services.AppLog.Log("FIREWALL", "قواعد ناقص\u200Cاند و برنامه دسترسیِ مدیر ندارد — از تنظیمات، «ترمیمِ دسترسیِ شبکه» را بزنید (یا PeldeNor را «برای همه\u200Cی کاربران» نصب کنید).");
                    return;
                }
                Services.AppLog.Log("FIREWALL", "قواعدِ فایروال ناقص\u200Cاند و دسترسیِ مدیر داریم — ترمیمِ خودکار ...");
                if (Services.FirewallHelper.Repair(elevate: false))
                    Services.FirewallHelper.Check();
            }
            catch (Exception ex) { Services.AppLog.Log("FIREWALL", $"ترمیمِ خودکار انجام نشد: {ex.Message}"); }
        }

        private async Task CheckUpdateAsync()
        {
            try
            {
                var didUpdate = await Services.UpdateChecker.CheckAndUpdateAsync();
                if (didUpdate)
                {
                    _reallyExit = true;
                    // The mutex and tray are released immediately rather than left for OnExit.
                    ReleaseSingleInstanceResources();
                    Shutdown();
                }
            }
            catch { }
        }

        /// <summary>Ends this instance once an update was started, so the update can replace the exe.</summary>
        public void ExitForUpdate()
        {
            _reallyExit = true;
            ReleaseSingleInstanceResources();
            Shutdown();
        }

        /// <summary>
        /// This leaves _mutex null and _ownsMutex false, so a second call, or OnExit, does nothing
        /// further with the mutex.
        /// </summary>
        private void ReleaseSingleInstanceResources()
        {
            try { _tray?.Dispose(); _tray = null; } catch { }
            try
            {
                if (_ownsMutex) _mutex?.ReleaseMutex();
                _ownsMutex = false;
                _mutex?.Dispose();
                _mutex = null;
            }
            catch { }
        }

        /// <summary>
        /// دو کفِ اطمینان: هر استثنایی که در نخِ UI یا در تسک‌ها رها شود، به‌جای از بین
        /// بردنِ پروسه، در لاگ ثبت می‌شود.
        /// </summary>
        private void InstallGlobalExceptionGuards()
        {
            DispatcherUnhandledException += (_, e) =>
            {
                Services.AppLog.LogEx("CRASH", "خطای نخِ UI", e.Exception);
                // Handled keeps the dispatcher running after a UI-thread exception instead of
                // ending the process.
                e.Handled = true;
            };
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                // The exception is marked observed first so it is never escalated. Logging is
                // skipped only when every inner exception is an expected teardown. A single
                // unexpected one logs the whole aggregate.
                e.SetObserved();
                /* حلقه‌های مادام‌العمر پس از بسته شدنِ سوکت خطای لغو می‌دهند؛ بستنِ
                   عادیِ اتصال نباید در لاگِ خطاها بیاید. */
                if (e.Exception.Flatten().InnerExceptions.All(IsExpectedTeardown)) return;
                Services.AppLog.LogEx("CRASH", "خطای Task", e.Exception);
            };
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                // This event cannot stop termination. It only records the exception, and only when
                // the object is an Exception.
                if (e.ExceptionObject is Exception ex)
                    Services.AppLog.LogEx("CRASH", "خطای کشنده", ex);
            };
        }

        /// <summary>
        /// Cancellation, disposal, and aborted or interrupted socket operations count as normal
        /// connection shutdown.
        /// </summary>
        private static bool IsExpectedTeardown(Exception ex)
            => ex is OperationCanceledException or ObjectDisposedException
               || ex is System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.OperationAborted or System.Net.Sockets.SocketError.Interrupted };

        public static bool IsAdministrator() => Services.PrivilegeContext.IsElevated;

        /* RunAsAdmin مستقیم از فایلِ دفترچه‌ی آدرس خوانده می‌شود. */
        private static bool ReadRunAsAdminSetting()
        {
            try
            {
                var path = Path.Combine(Services.AddressBook.FolderPath, "addressbook.json");
                if (!File.Exists(path)) return false;
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
                // Only a JSON literal true enables elevation. A missing file, unparsable JSON, a
                // missing property or the string "true" all give false.
                return doc.RootElement.TryGetProperty("RunAsAdmin", out var v)
                       && v.ValueKind == System.Text.Json.JsonValueKind.True;
            }
            catch { return false; }
        }

        // اگر تنظیمات بخواهد، نسخه‌ای با دسترسیِ مدیر اجرا می‌شود و این نمونه کنار می‌رود
        private bool TryElevateOnStartup(string[] args)
        {
            if (Services.PrivilegeContext.IsElevated) return false;
            // The elevated process is started with --relaunched, so it never tries to elevate
            // again, even if it ends up unelevated.
            if (args.Any(a => a.Equals("--relaunched", StringComparison.OrdinalIgnoreCase))) return false;
            if (!ReadRunAsAdminSetting()) return false;

            var exePath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exePath)) return false;

            // release mutex so the elevated instance can take over
            ReleaseSingleInstanceResources();

            try
            {
                // With UseShellExecute and the runas verb, a cancelled UAC prompt surfaces as
                // Win32Exception, and the handler below restores this instance. The current data
                // folder is passed along as --data-dir.
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = true,
                    Verb = "runas",
                    Arguments = "--relaunched --data-dir=\"" + Services.AddressBook.FolderPath + "\"",
                    WorkingDirectory = Path.GetDirectoryName(exePath) ?? ""
                });
                Services.AppLog.Log("PRIV", "اجرای خودکار با دسترسیِ مدیر (طبقِ تنظیمات) — این نمونه بسته می\u200Cشود.");
                _reallyExit = true;
                Shutdown();
                return true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // User denied UAC — restore and continue normally
                RecoverSingleInstance();
                Services.AppLog.Log("PRIV", "کاربر UAC را رد کرد — ادامه با دسترسیِ عادی.");
                return false; // continue normal startup
            }
            catch (Exception ex)
            {
                RecoverSingleInstance();
                Services.AppLog.Log("PRIV", $"اجرای خودکار با دسترسیِ مدیر ممکن نشد: {ex.Message}");
                return false;
            }
        }

        // Called when the user asks to restart with administrator rights
        public bool RestartElevated()
        {
            if (Services.PrivilegeContext.IsElevated) return false;
            var exePath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exePath)) return false;

            // Release single-instance resources so elevated instance can take over
            ReleaseSingleInstanceResources();

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = true,
                    Verb = "runas",
                    Arguments = "--relaunched --data-dir=\"" + Services.AddressBook.FolderPath + "\"",
                    WorkingDirectory = Path.GetDirectoryName(exePath) ?? ""
                });
                Services.AppLog.Log("PRIV", "اجرای مجدد با دسترسیِ مدیر — این نمونه بسته می\u200Cشود.");
                _reallyExit = true;
                Shutdown();
                return true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                RecoverSingleInstance();
                Services.AppLog.Log("PRIV", "کاربر درخواستِ دسترسیِ مدیر را رد کرد — ادامه با دسترسیِ عادی.");
                return false;
            }
            catch (Exception ex)
            {
                RecoverSingleInstance();
                Services.AppLog.Log("PRIV", $"اجرای مجدد با دسترسیِ مدیر ممکن نشد: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// When the elevated relaunch fails, take the single-instance mutex and the tray
        /// icon back so this instance keeps running normally.
        /// </summary>
        private void RecoverSingleInstance()
        {
            try
            {
                // This re-creates the GUI instance mutex. If another instance took it while it was
                // released, created is false and this instance keeps running without owning it.
                _mutex = new System.Threading.Mutex(true, MutexName, out var created);
                _ownsMutex = created;
            }
            catch { }

            try { _tray ??= new TrayIcon(ShowMain, ExitApp); } catch { }
        }

        /// <summary>
        /// This asks the running GUI instance to exit and waits to inherit its mutex. True means
        /// this instance now owns it.
        /// </summary>
        private bool TryTakeOverFromRunningInstance()
        {
            try
            {
                // Only a running GUI instance creates this event. If it cannot be opened there is
                // no instance to ask, and the takeover fails without waiting.
                using (var request = System.Threading.EventWaitHandle.OpenExisting(ExitForElevatedEventName))
                    request.Set();
            }
            catch
            {
                return false;
            }

            try
            {
                // The running instance releases this mutex when it exits in response to the signal
                // above. Waiting up to 8 seconds gives that shutdown time to finish. If it is
                // still alive after that, the takeover fails and this instance exits as a
                // duplicate.
                if (_mutex!.WaitOne(TimeSpan.FromSeconds(8)))
                {
                    _ownsMutex = true;
                    return true;
                }
            }
            catch (System.Threading.AbandonedMutexException)
            {
                // An abandoned mutex still passes ownership to this thread, so an owner that died
                // without releasing counts as a completed takeover.
                _ownsMutex = true;
                return true;
            }
            return false;
        }
        
        private void StartShowListener()
        {
            var t = new System.Threading.Thread(() =>
            {
                while (_showEvent!.WaitOne())
                    Dispatcher.Invoke(ShowMain);
            })
            { IsBackground = true, Name = "ShowListener" };
            t.Start();
        }

        private void OnMainClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Unless _reallyExit is set, closing only hides the window. The explicit shutdown mode
            // keeps the process alive with the tray.
            if (_reallyExit) return;
            e.Cancel = true;
            _main!.Hide();
            _tray?.ShowBalloon("RemoteDesk", "در پس\u200Cزمینه فعال است و آماده\u200Cی پذیرش اتصال.");
        }

        /* ── نصبِ سراسری (Program Files) ───────────────────────────────
           با شورتکاتی که به همان مسیر نشانه می‌رود، هر کپیِ قدیمیِ کاربری هر
           بار که شورتکات زده می‌شد بالا می‌آمد — و چون هر کدام خودِ فایلِ خودش
           را در ثبتِ ویندوز می‌نویسند، «ردِ بد روی کامپیوتر» به‌وجود می‌آمد.
           حالا اگر نصبِ سراسری وجود داشته باشد همان اجرا می‌شود و این کپی
           فقط از جلو تکرار می‌شود (نسخهٔ قدیمی‌تر هرگز جای جدیدتر را نمی‌گیرد). */
        public static (string Version, string UninstallExe)? OlderMachineInstall { get; private set; }

        /// <summary>
        /// This returns true only when the machine-wide copy was started and this process should
        /// shut down. Any exception is logged and returns false, so startup continues.
        /// </summary>
        private static bool TryHandOverToMachineInstall(string[] args)
        {
            try
            {
                var me = Environment.ProcessPath ?? "";
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Only a copy under LocalApplicationData hands over. Appending the separator keeps
                // a sibling folder such as "...\LocalX" from matching "...\Local".
                if (string.IsNullOrEmpty(me) || string.IsNullOrEmpty(local)
                    || !me.StartsWith(local + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return false; /* خودِ نصبِ سراسری — اجازهٔ کار، نه تکرار */

                var target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                          "PeldeNor", Path.GetFileName(me));
                if (!File.Exists(target) || string.Equals(target, me, StringComparison.OrdinalIgnoreCase)) return false;

                /* اگر نصبِ سراسری از این نسخه قدیمی‌تر است، به آن منتقل نکن. پیش از این
                   انتقال بی‌قید بود و یک شورتکاتِ کاربری می‌توانست کاربر را به نسخهٔ کهنه ببرد
                   و نسخهٔ تازه را کنار بزند. نسخهٔ قدیمی را هر بار یادآوری می‌کنیم تا حذف شود. */
                var mine = typeof(App).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);
                // A missing or unparsable file version counts as 0.0.0.0. An equal version still
                // hands over; only a strictly older install is skipped.
                var installed = Version.TryParse(FileVersionInfo.GetVersionInfo(target).FileVersion, out var v) ? v : new Version(0, 0, 0, 0);
                if (installed < mine)
                {
                    Services.AppLog.Log("APP", $"⚠ در {target} نسخه\u200Cی قدیمی\u200Cتری ({installed}) نصب است؛ همین نسخه ({mine}) ادامه می\u200Cدهد. " +
                                               $"آن نصبِ قدیمی را از «Apps & features» حذف کنید.");
                    var unins = Path.Combine(Path.GetDirectoryName(target) ?? "", "unins000.exe");
                    // The uninstaller is reported only when it exists next to the older install.
                    if (File.Exists(unins)) OlderMachineInstall = (installed.ToString(), unins);
                    return false;
                }

                /* «روی همه‌ی کاربرها» فقط در صورتی معنا دارد که تنها یک نرم‌افزار در ردهٔ همگانی بالا بیاید.
                   قبل از انتقال به نصب همگانی، ارجاعِ باقی‌ماندهٔ ردهٔ فعلی (HKCU/Startup/open-command) را حذف یا بازنویسی می‌کنیم. */
                if (Services.AutoStart.IsMachineWide()) Services.AutoStart.RefreshIfEnabled();

                Process.Start(new ProcessStartInfo {
                    FileName = target,
                    Arguments = string.Join(" ", args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)),
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(target) ?? ""
                });
                Services.AppLog.Log("APP", $"نصبِ سراسری پیدا شد ({target}) — آن نسخه اجرا شد و این کپیِ کاربری بسته می\u200Cشود.");
                return true;
            }
            catch (Exception ex) { Services.AppLog.Log("APP", "انتقال به نصبِ سراسری ممکن نشد: " + ex.Message); return false; }
        }

        private void ShowMain()
        {
            if (_main is null) return;
            _main.Show();
            _main.WindowState = WindowState.Normal;
            _main.Activate();
            // Toggling Topmost brings the window above others without leaving it pinned on top.
            _main.Topmost = true;
            _main.Topmost = false;
        }

        private void ExitApp()
        {
            // This is set before Close so OnMainClosing lets the window actually close.
            _reallyExit = true;
            _tray?.Dispose();
            _main?.Close();
            Shutdown();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _tray?.Dispose();
            // ReleaseMutex runs only when this instance owns the mutex, since a non-owner release
            // throws. Dispose follows either way.
            try { if (_ownsMutex) _mutex?.ReleaseMutex(); } catch { }
            _mutex?.Dispose();
            base.OnExit(e);
        }
    }
}
