using System;
using System.Windows;
using System.Windows.Threading;

namespace RemoteDesk.Client.Session
{
    /// <summary>
    /// پنجرۀ تأیید اجازۀ دسترسی (WPF، RTL، کوچک و همیشه جلو). کاربر روی سیستم‌شونده درخواستِ دسترسی را می‌بیند و دکمۀ اجازه / رد را می‌زند؛ در صورت بی‌پاسخی پس از پایانِ مهلت (پیش‌فرض ۴۵ ثانیه) خودکار رد می‌شود. نتیجه را باید [Approved] بخواند.
    /// </summary>
    public partial class ApprovalWindow : Window
    {
        public bool Approved { get; private set; }

        public bool HandledExternally { get; set; }
        private int _secondsLeft;
        private readonly DispatcherTimer _timer = new DispatcherTimer();

        public ApprovalWindow(string? peerName, string? peerId, int timeoutSeconds = 45)
        {
            InitializeComponent();
            PeerNameText.Text = string.IsNullOrWhiteSpace(peerName) ? "کاربرِ ناشناس" : peerName;
            PeerIdText.Text = peerId ?? "";
            // The countdown never starts below 10 seconds; a timeout of 5 becomes 10.
            _secondsLeft = Math.Max(10, timeoutSeconds);
            UpdateCountdown();

            _timer.Interval = TimeSpan.FromSeconds(1);
            // Decrements first, so with 45 seconds the window closes on the 45th tick as a denial.
            _timer.Tick += (_, _) =>
            {
                _secondsLeft--;
                if (_secondsLeft <= 0)
                {
                    _timer.Stop();
                    Approved = false;
                    Close();
                    return;
                }
                UpdateCountdown();
            };
            _timer.Start();

            // پنجره را تا روی همهٔ پنجره‌ها و رو به کاربر بیاور.
            Loaded += (_, _) => ForceToFront();
            // Stops the timer when the window closes by any route, including the title bar, which
            // leaves Approved false.
            Closed += (_, _) => _timer.Stop();
        }

        private void UpdateCountdown()
        {
            CountdownText.Text =
                $"در صورتِ بی‌پاسخ ماندن، تا {_secondsLeft} ثانیه‌ی دیگر خودکار رد می‌شود.";
        }

        /// <summary>
        /// Failures are ignored: bringing the window forward and the sound are only best effort.
        /// </summary>
        private void ForceToFront()
        {
            try
            {
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Topmost = true;
                Activate();
                Focus();
                AllowButton.Focus();
                // یک صدای هشدار کوچک هم پخش کن تا توجه جلب شود.
                try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Allow is the default button, so Enter approves, while Escape triggers Deny.
        /// </summary>
        private void OnAllow(object sender, RoutedEventArgs e)
        {
            _timer.Stop(); Approved = true; Close();
        }

        private void OnDeny(object sender, RoutedEventArgs e)
        {
            _timer.Stop(); Approved = false; Close();
        }
    }
}
