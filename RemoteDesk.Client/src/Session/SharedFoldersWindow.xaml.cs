/*
 * Lets the user choose which folders and drives are shared by handing each chosen path to the
 * SharedFolders instance passed in, then rebuilding the list from that instance's Entries. Folder,
 * drive and desktop picks all go through AddPath, which reads the read-only checkbox at the moment
 * of adding. Removal works from the FullPath stored in each row button's Tag.
 */
using System.IO;
using System.Windows;
using WinForms = System.Windows.Forms;

namespace RemoteDesk.Client.Session;

/// <summary>تعیین می‌کند سیستم کنترل‌شده کدام پوشه‌ها و درایوها را به اشتراک می‌گذارد.</summary>
public partial class SharedFoldersWindow : Window
{
    private readonly SharedFolders _shares;

    public SharedFoldersWindow(SharedFolders shares)
    {
        InitializeComponent();
        Services.LocalizationManager.ApplyDirection(this);
        _shares = shares;
        Refresh();
    }

    // ---------------------------------------------------------------- فهرست

    private void Refresh()
    {
        var rows = new List<Row>();
        foreach (var e in _shares.Entries)
            rows.Add(new Row(e.DisplayName, e.FullPath, e.ReadOnly));

        // A fresh list is assigned on every call, so the view picks up changes even though a plain
        // List raises no change notifications.
        ShareList.ItemsSource = rows;
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// An indeterminate (null) checkbox counts as not read-only.
    /// </summary>
    private bool ReadOnlyWanted => ReadOnlyCheck.IsChecked == true;

    // ---------------------------------------------------------------- افزودن

    private void OnAddFolder(object sender, RoutedEventArgs e)
    {
        var dlg = new WinForms.FolderBrowserDialog
        {
            Description = "پوشه\u200Cای را برای اشتراک انتخاب کنید",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false,
        };
        if (dlg.ShowDialog() != WinForms.DialogResult.OK) return;

        AddPath(dlg.SelectedPath);
    }

    private void OnAddDrive(object sender, RoutedEventArgs e)
    {
        // درایوها را به‌صورت نرم پیشنهاد می‌کنیم؛ کاربر خودش آخرین تعیین‌کننده است.
        var drives = new List<string>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                // Drives that are not ready are skipped, and an exception while enumerating keeps
                // whatever labels were gathered before it.
                if (!d.IsReady) continue;
                var label = string.IsNullOrEmpty(d.VolumeLabel) ? d.Name : $"{d.Name} ({d.VolumeLabel})";
                drives.Add(label);
            }
        }
        catch { }

        if (drives.Count == 0)
        {
            MessageBox.Show(this, "درایوی پیدا نشد.", "درایو", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The initial text is the first space-separated part of the first label, e.g. "C:\
        // (System)" gives "C:\".
        var pick = Services.InputDialog.Show(this, "انتخابِ درایو",
            "حرفِ درایو را وارد کنید.\n\nدرایوهای موجود:\n" + string.Join("\n", drives),
            initialText: drives[0].Split(' ')[0]);
        if (string.IsNullOrWhiteSpace(pick)) return;

        // Trailing backslashes and colons are removed, so "C:\", "C:" and "C" all become "C" and
        // are rebuilt as "C:\".
        var letter = pick.Trim().TrimEnd('\\', ':');
        if (letter.Length == 0) return;

        AddPath(letter + ":\\");
    }

    private void OnAddDesktop(object sender, RoutedEventArgs e)
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        AddPath(desktop, name: "دسکتاپ");
    }

    private void AddPath(string path, string? name = null)
    {
        // Add returns false for a duplicate, a missing directory or any exception, so all three
        // show this one warning.
        if (!_shares.Add(path, name, ReadOnlyWanted))
        {
            MessageBox.Show(this, "این مسیر از قبل به اشتراک گذاشته شده یا در دسترس نیست.",
                            "اشتراک", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Refresh();
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string path })
        {
            _shares.Remove(path);
            Refresh();
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private sealed record Row(string DisplayName, string FullPath, bool ReadOnly)
    {
        public Visibility ReadOnlyVisibility => ReadOnly ? Visibility.Visible : Visibility.Collapsed;
    }
}
