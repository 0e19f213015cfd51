/*
 * Signs a user in against one server, by password with an optional image captcha, by registration
 * followed by a code sent to a mobile or email, or by Google, with a two-factor step that any of
 * these can lead to. Each button handler validates its input, shows the loading overlay around one
 * server call, and then either finishes through CompleteLogin or passes the failed response to
 * HandleChallengeAsync, which switches to the two-factor panel, fetches a captcha, or shows a
 * lockout message. Pending registration, two-factor and captcha fields carry state between the
 * separate clicks of a multi-step flow. On success the window sets DialogResult to true and
 * closes, so it has to be opened with ShowDialog for those assignments to work.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using RemoteDesk.Client.Services;

namespace RemoteDesk.Client.Session
{
    /// <summary>
    /// پنجرۀ ورود / ثبت‌نام / تأیید کد / ورودِ دومرحله‌ای / گوگل. بعدِ تأیید موفقِ [DialogResult] را true می‌کند و [LoggedIn] را نشان می‌دهد؛ در ورود ناموفق یا زیرِ قفل بودن، همان حالت می‌ماند و پیامِ مناسبِ سرور را می‌نمایاند.
    /// </summary>
    public partial class AuthWindow : Window
    {
        /// <summary>
        /// Talks to the server for login, registration, code verification, captcha and two-factor
        /// calls.
        /// </summary>
        private readonly UserAuthClient _auth;
        /// <summary>
        /// Used only to read the Google client id before a Google sign-in.
        /// </summary>
        private readonly AppConfigClient _config;
        private readonly string _serverUrl;

        /// <summary>
        /// Becomes true only through CompleteLogin or a successful registration code check, right
        /// before the window closes.
        /// </summary>
        public bool LoggedIn { get; private set; }

        /// <summary>
        /// Set only by the skip link, which also closes the window with DialogResult false, so
        /// LoggedIn stays false in that case.
        /// </summary>
        public bool Skipped { get; private set; }

        public int AccountUserId { get; private set; }
        public string AccountUsername { get; private set; } = "";
        public string AccountContact { get; private set; } = "";

        /// <summary>
        /// Filled at registration and replaced at verification only when the server returns a
        /// non-empty token, so the registration token survives a verify response that carries none.
        /// </summary>
        public string AccessToken { get; private set; } = "";

        // برای تأیید کدِ ثبت‌نام با موبایل / ایمیل
        private int _pendingUserId;
        /// <summary>
        /// Set after a successful registration and read later by OnVerifyClick and OnResendClick,
        /// which are separate clicks.
        /// </summary>
        private string _pendingTarget = "", _pendingKind = "", _pendingUsername = "";

        // ورودِ دومرحله‌ای
        private string _twoFactorToken = "", _twoFactorUsername = "", _twoFactorContact = "";

        // کدِ تصویری
        private string? _captchaId;

        /// <summary>
        /// Both clients are built from the same server URL, so all calls from this window reach one
        /// server.
        /// </summary>
        public AuthWindow(string serverUrl)
        {
            InitializeComponent();
            _serverUrl = serverUrl;
            _auth = new UserAuthClient(serverUrl);
            _config = new AppConfigClient(serverUrl);
        }

        // =========================================================
        //  تغییر حالت
        // =========================================================
        private void ShowLogin(object sender, System.Windows.Input.MouseButtonEventArgs e) => SwitchTo("login");
        private void ShowRegister(object sender, System.Windows.Input.MouseButtonEventArgs e) => SwitchTo("register");

        /// <summary>
        /// Exactly one of the four panels is visible for a known mode, and an unknown mode hides
        /// all four and clears the subtitle. Any earlier status message is hidden first so an old
        /// error does not stay on the new panel.
        /// </summary>
        private void SwitchTo(string mode)
        {
            HideStatus();
            LoginPanel.Visibility = mode == "login" ? Visibility.Visible : Visibility.Collapsed;
            RegisterPanel.Visibility = mode == "register" ? Visibility.Visible : Visibility.Collapsed;
            VerifyPanel.Visibility = mode == "verify" ? Visibility.Visible : Visibility.Collapsed;
            TwoFactorPanel.Visibility = mode == "2fa" ? Visibility.Visible : Visibility.Collapsed;
            SubtitleText.Text = mode switch
            {
                "login" => "ورود به حساب کاربری",
                "register" => "ساخت حساب جدید",
                "verify" => "تأیید حساب",
                "2fa" => "ورودِ دومرحله‌ای",
                _ => ""
            };
        }

        /// <summary>
        /// Toggles between the mobile and email fields according to the mobile radio button.
        /// </summary>
        private void OnMethodChanged(object? sender, RoutedEventArgs? e)
        {
            // The Checked event can fire while InitializeComponent is still building the controls,
            // before these fields are assigned, so the handler returns early in that case.
            if (MobileField == null || EmailField == null) return;
            bool byMobile = RegByMobile.IsChecked == true;
            MobileField.Visibility = byMobile ? Visibility.Visible : Visibility.Collapsed;
            EmailField.Visibility = byMobile ? Visibility.Collapsed : Visibility.Visible;
        }

        // =========================================================
        //  ورود
        // =========================================================
        private async void OnLoginClick(object sender, RoutedEventArgs e)
        {
            string id = LoginIdentifier.Text.Trim();
            string pass = LoginPassword.Password;
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(pass))
            {
                ShowStatus("نام کاربری و رمز را وارد کنید.", true);
                return;
            }

            // The captcha answer is required only once a captcha has been shown, and is sent
            // together with the id of the image it belongs to.
            bool withCaptcha = CaptchaPanel.Visibility == Visibility.Visible;
            if (withCaptcha && string.IsNullOrWhiteSpace(CaptchaAnswer.Text))
            {
                ShowStatus("کدِ امنیتیِ تصویر را وارد کنید.", true);
                return;
            }

            SetLoading(true, "در حال ورود...");
            AuthResponse result = await _auth.LoginAsync(id, pass,
                withCaptcha ? _captchaId : null, withCaptcha ? CaptchaAnswer.Text.Trim() : null);
            SetLoading(false);

            if (result.Success)
            {
                // A password login has no separate contact, so the typed identifier is used for
                // both username and contact.
                CompleteLogin(result.UserId, id, id, result.Token);
                return;
            }

            // اگر کدِ امنیتی لازم است/اشتباه بود، تازه بگیر
            if (withCaptcha && !result.CaptchaRequired) await ShowCaptchaAsync();
            // HandleChallengeAsync returns true when it has already dealt with the response; only
            // otherwise is the server message shown here.
            if (!await HandleChallengeAsync(result, id, id)) ShowStatus(result.Message, true);
        }

        // =========================================================
        //  ثبت نام
        // =========================================================
        private async void OnRegisterClick(object sender, RoutedEventArgs e)
        {
            string pass = RegPassword.Password;
            bool byMobile = RegByMobile.IsChecked == true;
            string mobile = RegMobile.Text.Trim();
            string email = RegEmail.Text.Trim();

            // Passwords are checked on length only, so "abc12" (5 characters) is rejected and
            // "abc123" passes.
            if (pass.Length < 6)
            {
                ShowStatus("رمز عبور باید حداقل ۶ کاراکتر باشد.", true);
                return;
            }
            if (byMobile && string.IsNullOrWhiteSpace(mobile))
            {
                ShowStatus("شماره موبایل را وارد کنید.", true);
                return;
            }
            if (!byMobile && string.IsNullOrWhiteSpace(email))
            {
                ShowStatus("ایمیل را وارد کنید.", true);
                return;
            }
            // The email check requires only an '@', so "a@b" is accepted.
            if (!byMobile && !email.Contains('@'))
            {
                ShowStatus("ایمیلِ معتبر وارد کنید.", true);
                return;
            }

            // The account username is the mobile number or the email itself, whichever method is
            // chosen.
            string username = byMobile ? mobile : email;
            SetLoading(true, "در حال ثبت‌نام...");
            AuthResponse result = await _auth.RegisterAsync(username,
                byMobile ? mobile : null, byMobile ? null : email, pass,
                RegFirstName.Text.Trim(), RegLastName.Text.Trim());
            SetLoading(false);

            if (result.Success)
            {
                // Kept so the verify and resend steps know where the code was sent and which user
                // is being confirmed.
                _pendingTarget = byMobile ? mobile : email;
                _pendingKind = byMobile ? "mobile" : "email";
                _pendingUserId = result.UserId;
                _pendingUsername = username;
                AccessToken = result.Token!;
                VerifyInfo.Text = byMobile
                    ? "کد تأیید به شماره‌ی " + mobile + " ارسال شد."
                    : "کد تأیید به ایمیل " + email + " ارسال شد.";
                SwitchTo("verify");
            }
            else
            {
                ShowStatus(result.Message, true);
            }
        }

        // =========================================================
        //  تأیید کد
        // =========================================================
        private async void OnVerifyClick(object sender, RoutedEventArgs e)
        {
            string code = VerifyCode.Text.Trim();
            // The verification code must be exactly 6 characters after trimming.
            if (code.Length != 6)
            {
                ShowStatus("کد ۶ رقمی را وارد کنید.", true);
                return;
            }

            SetLoading(true, "در حال تأیید...");
            AuthResponse result = await _auth.VerifyCodeAsync(_pendingTarget, _pendingKind, code);
            SetLoading(false);

            if (result.Success)
            {
                AccountUserId = _pendingUserId;
                AccountUsername = _pendingUsername;
                AccountContact = _pendingTarget;
                if (!string.IsNullOrEmpty(result.Token)) AccessToken = result.Token!;
                LoggedIn = true;
                DialogResult = true;
                Close();
            }
            else if (!await HandleChallengeAsync(result, _pendingUsername, _pendingTarget))
            {
                ShowStatus(result.Message, true);
            }
        }

        private async void OnResendClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SetLoading(true, "در حال ارسالِ کد...");
            AuthResponse result = await _auth.SendCodeAsync(_pendingTarget, _pendingKind);
            SetLoading(false);
            ShowStatus(result.Success ? "کد دوباره ارسال شد." : result.Message, !result.Success);
        }

        // =========================================================
        //  گوگل
        // =========================================================
        private async void OnGoogleClick(object sender, RoutedEventArgs e)
        {
            SetLoading(true, "در حال بارگذاری تنظیمات...");
            // A blank client id from the server means Google sign-in is not enabled there.
            string clientId = await _config.GetGoogleClientIdAsync();
            SetLoading(false);

            if (string.IsNullOrWhiteSpace(clientId))
            {
                ShowStatus("ورود با گوگل روی این سرور فعال نیست. با مدیر تماس بگیرید.", true);
                return;
            }

            var google = new GoogleOAuthClient(clientId);
            SetLoading(true, "مرورگر باز شد. لطفاً در گوگل وارد شوید ...\n(برای لغو این پنجره را ببندید)");

            GoogleUserInfo? user;
            // Exceptions from the browser flow end up here as a status message, while a null user
            // means the flow was cancelled or returned nothing.
            try
            {
                user = await google.SignInAsync();
            }
            catch (Exception ex)
            {
                SetLoading(false);
                ShowStatus("خطا در ورود با گوگل: " + ex.Message, true);
                return;
            }
            if (user == null)
            {
                SetLoading(false);
                ShowStatus("ورود با گوگل لغو شد یا خطا رخ داد. دوباره تلاش کنید.", true);
                return;
            }

            SetLoading(true, "در حال اتصال به سرور PeldeNor...");
            AuthResponse result = await _auth.GoogleSignInAsync(user.Sub, user.Email!, user.Name);
            SetLoading(false);

            if (result.Success)
                CompleteLogin(result.UserId, user.Email!, user.Email!, result.Token);
            else if (!await HandleChallengeAsync(result, user.Email!, user.Email!))
                ShowStatus(result.Message, true);
        }

        private void OnSkipClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Skipped = true;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Single exit for a successful login; it copies the account data into the public
        /// properties that the caller reads after ShowDialog returns.
        /// </summary>
        private void CompleteLogin(int userId, string username, string contact, string? token)
        {
            AccountUserId = userId;
            AccountUsername = username;
            AccountContact = contact;
            AccessToken = token!;
            LoggedIn = true;
            DialogResult = true;
            Close();
        }

        // =========================================================
        //  مدیریت حالت‌های ویژه‌ی پاسخ سرور (قفل / ۲FA / کد تصویری)
        // =========================================================
        private async System.Threading.Tasks.Task<bool> HandleChallengeAsync(AuthResponse r, string username, string contact)
        {
            // Two-factor is entered only when the server also sent a token, because
            // OnTwoFactorClick sends that token back with the code; a flag without a token falls
            // through to the other checks.
            if (r.TwoFactorRequired && !string.IsNullOrEmpty(r.TwoFactorToken))
            {
                _twoFactorToken = r.TwoFactorToken!;
                _twoFactorUsername = username;
                _twoFactorContact = contact;
                SwitchTo("2fa");
                TwoFactorCode.Text = "";
                TwoFactorCode.Focus();
                return true;
            }

            if (r.CaptchaRequired)
            {
                // The captcha panel belongs to the login form, so the user is moved there first if
                // another panel is showing.
                if (LoginPanel.Visibility != Visibility.Visible) SwitchTo("login");
                await ShowCaptchaAsync();
                ShowStatus(r.Message, true);
                return true;
            }

            // For a lockout only the message is shown and the current panel stays as it is.
            if (r.LockedSeconds > 0)
            {
                ShowStatus(r.Message, true);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stores the new captcha id, shows the image and clears the old answer, so each answer
        /// matches the image on screen.
        /// </summary>
        private async System.Threading.Tasks.Task ShowCaptchaAsync()
        {
            var pair = await _auth.GetCaptchaAsync();
            // A null pair means no captcha could be fetched, and the previous image and id are
            // left unchanged.
            if (pair == null)
            {
                ShowStatus("دریافتِ کدِ امنیتی ممکن نشد؛ اتصالِ اینترنت را بررسی کنید.", true);
                return;
            }
            _captchaId = pair.Value.CaptchaId;
            var bmp = new BitmapImage();
            using (var ms = new MemoryStream(pair.Value.Png))
            {
                bmp.BeginInit();
                // OnLoad decodes the whole image inside EndInit, which is needed because the
                // memory stream is disposed right after.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
            }
            // Freezing makes the bitmap read-only, so WPF can use it without holding on to the
            // disposed stream.
            bmp.Freeze();
            CaptchaImage.Source = bmp;
            CaptchaAnswer.Text = "";
            CaptchaPanel.Visibility = Visibility.Visible;
        }

        private async void OnCaptchaRefresh(object sender, System.Windows.Input.MouseButtonEventArgs e)
            => await ShowCaptchaAsync();

        private async void OnTwoFactorClick(object sender, RoutedEventArgs e)
        {
            string code = TwoFactorCode.Text.Trim();
            // Accepts 6 or more characters, so codes longer than six also pass this check.
            if (code.Length < 6) { ShowStatus("کدِ ۶رقمی (یا کدِ بازیابی) را وارد کنید.", true); return; }

            SetLoading(true, "در حال بررسیِ کد...");
            AuthResponse result = await _auth.LoginTwoFactorAsync(_twoFactorToken, code);
            SetLoading(false);

            if (result.Success)
                CompleteLogin(result.UserId, _twoFactorUsername, _twoFactorContact, result.Token);
            else
            {
                // The wrong code is cleared so the user can type a new one, and the two-factor
                // token is kept for the next try.
                TwoFactorCode.Text = "";
                ShowStatus(result.Message, true);
            }
        }

        // =========================================================
        //  وضعیت‌ها
        // =========================================================
        private void ShowStatus(string message, bool isError = true)
        {
            StatusText.Text = message;
            StatusBar.Visibility = Visibility.Visible;
        }

        private void HideStatus() => StatusBar.Visibility = Visibility.Collapsed;

        /// <summary>
        /// Turning loading off only hides the overlay and leaves the last text in place; turning it
        /// on without a message shows a generic waiting text.
        /// </summary>
        private void SetLoading(bool loading, string? message = null)
        {
            LoadingOverlay.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            if (loading && message != null) LoadingText.Text = message;
            else if (loading) LoadingText.Text = "لطفاً صبر کنید...";
        }
    }
}
