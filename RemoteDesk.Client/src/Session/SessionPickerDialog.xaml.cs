/*
 * Shows the Windows sessions open on a server, narrows them by a typed user name, and hands back
 * the chosen session's id. The constructor wraps each session in a Row once. ApplyFilter then
 * rebinds the list from those rows on every keystroke and preselects a row. The search box's
 * Up/Down keys move that selection. Connect or a double-click stores SelectedSessionId and sets
 * DialogResult to true; Cancel sets it to false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session
{
    /// <summary>گفت‌وگوی انتخابِ نشستِ ویندوز روی سرور.</summary>
    public partial class SessionPickerDialog : Window
    {
        /// <param name="sessions">نشست‌های موجود روی این سرور.</param>
        public SessionPickerDialog(IReadOnlyList<WindowsSessionInfo> sessions)
        {
            InitializeComponent();
            // _all is built once and never changed. Filtering only picks which rows from it are
            // bound to the list.
            _all = sessions.Select(s => new Row { Info = s }).ToList();
            SubtitleText.Text =
                $"روی این سرور {_all.Count} نشست باز است. نام کاربری را تایپ کنید یا از فهرست انتخاب کنید.";
            ApplyFilter();
            Loaded += (_, _) => FilterBox.Focus();
        }

        /// <summary>شناسهٔ نشستِ انتخاب‌شده.</summary>
        public int? SelectedSessionId { get; private set; }

        private void ApplyFilter()
        {
            var q = FilterBox.Text.Trim();
            FilterPlaceholder.Visibility = q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The match is a case-insensitive substring test on the full user name, domain
            // included. An empty query binds _all itself rather than a copy.
            var rows = q.Length == 0
                ? _all
                : _all.Where(r => r.Info.UserName.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
            SessionList.ItemsSource = rows;
            if (rows.Count > 0)
            {
                // تطابقِ دقیقِ نام کاربری (بدونِ دامنه) ترجیح داده می‌شود.
                var exact = rows.FirstOrDefault(r => string.Equals(
                    r.Info.UserName.Split('\\').Last(), q,
                    StringComparison.OrdinalIgnoreCase));
                // A row whose name after the last backslash equals the query wins over earlier
                // partial matches. For example, typing "ali" selects "CORP\ali" even if
                // "CORP\alireza" comes first. Otherwise the first row is selected.
                SessionList.SelectedItem = exact ?? rows[0];
            }
            ConnectButton.IsEnabled = SessionList.SelectedItem is not null;
        }

        private void OnFilterChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

        private void OnFilterKeyDown(object sender, KeyEventArgs e)
        {
            // کلیدهای بالا/پایین از جعبهٔ جست‌وجو انتخابِ فهرست را جابه‌جا می‌کنند.
            var rows = SessionList.ItemsSource as IList<Row> ?? new List<Row>();
            // With nothing selected, idx is -1, so Down goes to row 0 through Math.Min(0, count -
            // 1). Up needs idx > 0, so it stops at the first row.
            var idx = SessionList.SelectedIndex;
            if (e.Key == Key.Down && rows.Count > 0)
            {
                SessionList.SelectedIndex = Math.Min(idx + 1, rows.Count - 1);
                e.Handled = true;
            }
            else if (e.Key == Key.Up && idx > 0)
            {
                SessionList.SelectedIndex = idx - 1;
                e.Handled = true;
            }
        }

        /// <summary>
        /// یک ردیفِ فهرست برای یک نشستِ ویندوز.
        /// </summary>
        public sealed class Row
        {
            public required WindowsSessionInfo Info { get; init; }
            public string Icon => Info.IsConsole ? "🖥" : "👤";
            public string Title => string.IsNullOrEmpty(Info.UserName)
                ? "صفحه‌ی ورودِ ویندوز (کسی وارد نشده)"
                : Info.UserName;
            public string Detail => Info.IsConsole
                ? "کنسول — نمایشگرِ اصلیِ سرور"
                : $"Remote Desktop · نشستِ {Info.SessionId}";
            public string CurrentMark => Info.IsCurrent ? "✓ الان" : "";
        }

        private readonly List<Row> _all;

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ConnectButton.IsEnabled = SessionList.SelectedItem is not null;
        }

        private void OnListDoubleClick(object sender, MouseButtonEventArgs e) => OnConnect(sender, e);

        private void OnConnect(object sender, RoutedEventArgs e)
        {
            // A double-click also routes here, so it does nothing unless a Row is selected.
            if (SessionList.SelectedItem is not Row row) return;
            SelectedSessionId = row.Info.SessionId;
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

        private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
        {
            // The window is dragged by its header only while the mouse button is pressed.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                try { DragMove(); } catch { }
            }
        }
    }
}
