/*
 * Shows a two-pane file browser. The left pane reads the local disk directly through System.IO.
 * The right pane asks a ViewerSession for remote listings and operations, and the replies come
 * back later as events. Each remote request returns an id. Listing replies are matched against the
 * latest listing id, and other operations are kept in a label map so the reply can be reported.
 * Copy buttons and drag-and-drop move items between the panes, or from the shell into either pane,
 * and completion events refresh the pane that changed. Session handlers are attached on Loaded and
 * detached on Closed, and each one marshals its work to the UI thread through Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RemoteDesk.Client.Services;

namespace RemoteDesk.Client.Session;

/// <summary>
/// پنجره‌ی Explorer-مانندِ کاملا ایزوله از جلسه‌ی دسترسی از راه دور.
///
/// چپ: فایل‌های گیرنده (کلاینتِ محلی که پنجره‌ی فایل باز کرده).
/// راست: فایل‌های فرستنده (هر سیستمی که متصل است).
///
/// کش‌دن (Drag): چپ → راست برای Upload، راست → چپ برای Download.
/// </summary>
public partial class FileExplorerWindow : Window
{
    /// <summary>
    /// Null when the window is opened outside a session; every remote action checks it and returns
    /// early, and Loaded disables the remote list.
    /// </summary>
    private readonly ViewerSession? _remote;

    /// <summary>
    /// Id of the newest remote listing request; OnRemoteDirListing drops replies with any other id,
    /// so quick navigation never shows an older folder over a newer one.
    /// </summary>
    private int _pendingListReqId;
    /// <summary>
    /// Window-relative position of the last mouse press; a drag starts only after the pointer moves
    /// past the system drag distance from here.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// List that received the last mouse press; it is never reset, and the drop handlers use it to
    /// tell which pane a row array came from.
    /// </summary>
    private ListView? _dragSource;

    public FileExplorerWindow(ViewerSession? remote = null)
    {
        InitializeComponent();
        LocalizationManager.ApplyDirection(this);

        _remote = remote;

        // ItemsSource
        LocalList.ItemsSource = _localRows;
        // Both lists are bound once to the collections, which are cleared and refilled in place so
        // the views update without rebinding.
        RemoteList.ItemsSource = _remoteRows;

        // Navigation waits for Loaded, so the first listing and the status text are written into
        // fully built controls.
        Loaded += (_, _) =>
        {
            // ریشه‌ی محلی از همان ابتدا
            NavigateLocal(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

            if (_remote != null)
            {
                _remote.RemoteDirListing += OnRemoteDirListing;
                _remote.RemoteFsError += OnRemoteFsError;
                _remote.RemoteFsOk += OnRemoteFsOk;
                _remote.RemoteFileReceived += OnRemoteFileReceived;
                _remote.RemoteFolderStarted += OnRemoteFolderStarted;
                _remote.RemoteFolderEnded += OnRemoteFolderEnded;
                // An empty path asks the remote side for its root list rather than a folder.
                NavigateRemote("");       // بخش راه دور = لیست ریشه‌ها
            }
            else
            {
                RemoteList.IsEnabled = false;
                RemotePathBox.Text = "(بدون جلسه‌ی فعال)";
                StatusText.Text = "برای فعال‌سازی ستونِ راه دور، از داخل یک جلسه بازش کنید.";
            }
        };

        // Detaches the same six handlers, so the session stops calling into the closed window.
        Closed += (_, _) =>
        {
            if (_remote != null)
            {
                _remote.RemoteDirListing -= OnRemoteDirListing;
                _remote.RemoteFsError    -= OnRemoteFsError;
                _remote.RemoteFsOk       -= OnRemoteFsOk;
                _remote.RemoteFileReceived -= OnRemoteFileReceived;
                _remote.RemoteFolderStarted -= OnRemoteFolderStarted;
                _remote.RemoteFolderEnded -= OnRemoteFolderEnded;
            }
        };
    }

    /// <summary>
    /// Only updates the status; the request id and other arguments are not checked against pending
    /// operations.
    /// </summary>
    private void OnRemoteFolderStarted(int rid, string name, int fileCnt, long total)
        => Dispatcher.Invoke(() => SetStatus(
            $"دریافت پوشه‌ی «{name}» — {fileCnt} فایل ({FileSizeFormatter.Format(total)})", false));

    private void OnRemoteFolderEnded(int rid) => Dispatcher.Invoke(() =>
    {
        SetStatus("دریافتِ پوشه کامل شد.", false);
        // Re-lists the current local folder so that the folder just written appears.
        NavigateLocal(_localPath);            // refresh محلی
    });

    // ───── Local pane ──────────────────────────────────────────────────

    private readonly ObservableCollection<FsRow> _localRows = new();
    private readonly ObservableCollection<FsRow> _remoteRows = new();
    /// <summary>
    /// An empty path means the pane shows the drive list; for _remotePath it means the remote root
    /// list.
    /// </summary>
    private string _localPath  = "";  // "" = ریشه‌ی دیسک‌ها (فقط ویندوز)
    private string _remotePath = "";
    /// <summary>
    /// Maps a remote request id to a readable label; the entry is removed when an OK or error reply
    /// arrives for that id.
    /// </summary>
    private readonly Dictionary<int, string> _pendingOps = new();

    /// <summary>
    /// Clears the rows first, so a failed navigation leaves an empty pane and an error status, with
    /// _localPath unchanged when the folder is missing. An empty path lists drives. Otherwise
    /// directories are added before files, and any entry that throws is skipped alone.
    /// </summary>
    private void NavigateLocal(string path)
    {
        _localRows.Clear();
        try
        {
            if (string.IsNullOrEmpty(path))
            {
                foreach (var d in DriveInfo.GetDrives())
                {
                    try
                    {
                        // The volume label is read only when the drive is ready, for example "C:\
                        // (System)"; otherwise only the drive name is shown.
                        var caption = d.IsReady && !string.IsNullOrEmpty(d.VolumeLabel)
                            ? $"{d.Name} ({d.VolumeLabel})" : d.Name;
                        _localRows.Add(new FsRow(caption, d.Name, isDir: true, size: 0, modified: default));
                    }
                    catch { }
                }
                _localPath = "";
                LocalPathBox.Text = "(ریشه‌ها)";
                return;
            }

            var di = new DirectoryInfo(path);
            if (!di.Exists) throw new DirectoryNotFoundException(path);
            _localPath = di.FullName;
            LocalPathBox.Text = _localPath;

            foreach (var sub in di.EnumerateDirectories())
            {
                try { _localRows.Add(new FsRow(sub.Name, sub.FullName, true, 0, sub.LastWriteTime)); }
                catch { }
            }
            foreach (var f in di.EnumerateFiles())
            {
                try { _localRows.Add(new FsRow(f.Name, f.FullName, false, f.Length, f.LastWriteTime)); }
                catch { }
            }
        }
        catch (Exception ex) { SetStatus($"خطا: {ex.Message}", isError: true); }
    }

    private void OnLocalUp(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_localPath)) return;
        // Trims the trailing backslash before taking the parent. "C:\Users\me" becomes "C:\Users",
        // while "C:\" trims to "C:", a root with no parent, so the drive list is shown.
        var parent = Path.GetDirectoryName(_localPath.TrimEnd('\\'));
        if (string.IsNullOrEmpty(parent)) NavigateLocal("");     // برو ریشه‌ی کل
        else NavigateLocal(parent);
    }
    private void OnLocalHome(object sender, RoutedEventArgs e) =>
        NavigateLocal(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    private void OnLocalRefresh(object sender, RoutedEventArgs e) => NavigateLocal(_localPath);

    private void OnLocalDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (LocalList.SelectedItem is not FsRow row) return;
        if (row.IsDir) { NavigateLocal(row.FullPath); return; }
        // Files open through their shell association; any failure is ignored and the status is
        // left unchanged.
        try { Process.Start(new ProcessStartInfo(row.FullPath) { UseShellExecute = true }); }
        catch { /* مجوز باز کردن */ }
    }

    private void OnLocalPathKeyDown(object sender, KeyEventArgs e)
    {
        // An empty or whitespace entry navigates to the drive list.
        if (e.Key == Key.Enter) NavigateLocal(LocalPathBox.Text.Trim());
    }

    private void OnLocalMkDir(object sender, RoutedEventArgs e)
    {
        var name = PromptForName("نام پوشه‌ی جدید:", "پوشه‌ی جدید");
        // Creation is refused at the drive-list level, since there is no folder to create in.
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(_localPath)) return;
        try
        {
            Directory.CreateDirectory(Path.Combine(_localPath, name));
            NavigateLocal(_localPath);
        }
        catch (Exception ex) { SetStatus($"خطا: {ex.Message}", isError: true); }
    }

    private void OnLocalRename(object sender, RoutedEventArgs e)
    {
        if (LocalList.SelectedItem is not FsRow row) return;
        // Display carries the icon prefix added by FsRow, so the prefix is stripped to offer the
        // bare name as the default.
        var name = PromptForName("نام جدید:", row.Display.Replace("📁 ", "").Replace("📄 ", ""));
        if (string.IsNullOrEmpty(name)) return;
        try
        {
            // The rename keeps the item in its current parent; only the last path segment changes.
            var parent = Path.GetDirectoryName(row.FullPath)!;
            var dest   = Path.Combine(parent, name);
            if (row.IsDir) Directory.Move(row.FullPath, dest);
            else File.Move(row.FullPath, dest);
            NavigateLocal(_localPath);
        }
        catch (Exception ex) { SetStatus($"خطا: {ex.Message}", isError: true); }
    }

    private void OnLocalDelete(object sender, RoutedEventArgs e)
    {
        // The selection is copied to a list before deleting, because the refresh at the end clears
        // the rows it comes from.
        var picked = LocalList.SelectedItems.Cast<FsRow>().ToList();
        if (picked.Count == 0) return;
        if (MessageBox.Show(this, $"حذفِ {picked.Count} آیتم؟", "تأیید حذف",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Each item is deleted on its own; a failure reports that item and moves on, so only the
        // last error stays visible.
        foreach (var row in picked)
        {
            try
            {
                if (row.IsDir) Directory.Delete(row.FullPath, recursive: true);
                else File.Delete(row.FullPath);
            }
            catch (Exception ex) { SetStatus($"خطا در حذفِ {row.Display}: {ex.Message}", isError: true); }
        }
        NavigateLocal(_localPath);
    }

    // ───── Remote pane ─────────────────────────────────────────────────

    private void NavigateRemote(string path)
    {
        // Without a session nothing happens, so the remote pane keeps its disabled state.
        if (_remote == null) return;
        _remoteRows.Clear();
        RemotePathBox.Text = string.IsNullOrEmpty(path) ? "(در حال بارگذاری ریشه‌ها ...)" : $"در حال بارگذاری: {path}";
        // The rows are cleared at once; the matching RemoteDirListing reply later fills them and
        // sets _remotePath.
        _pendingListReqId = _remote.RequestRemoteListDir(path);
    }

    private void OnRemoteDirListing(int rid, string path, Shared.Session.RemoteFsItem[] items)
    {
        Dispatcher.Invoke(() =>
        {
            // _remotePath changes only here, so a listing that never answers leaves the previous
            // path in place.
            if (rid != _pendingListReqId) return;     // پاسخِ درخواستِ قدیمی
            _remotePath = path;
            RemotePathBox.Text = string.IsNullOrEmpty(path) ? "(ریشه‌ها)" : path;
            _remoteRows.Clear();
            foreach (var it in items)
            {
                // Ticks are read as UTC and shown in local time; zero or negative ticks give
                // default, which FsRow.DateText shows as blank.
                var modified = it.ModifiedTicks > 0 ? new DateTime(it.ModifiedTicks, DateTimeKind.Utc).ToLocalTime() : default;
                // In the root listing, the path is the whole label (share names may hold spaces; the
                // remote side strips its own " (…)" suffixes). Below the root, the path is the parent
                // joined with the name.
                var fullRemote = string.IsNullOrEmpty(path) ? it.Name : Path.Combine(path, it.Name);
                _remoteRows.Add(new FsRow(it.Name, fullRemote, it.IsDirectory, it.Size, modified));
            }
            SetStatus($"راه دور: {items.Length} آیتم.", isError: false);
        });
    }

    /// <summary>
    /// Errors do not re-list the folder; for listing requests the id is not in _pendingOps, so the
    /// removal does nothing.
    /// </summary>
    private void OnRemoteFsError(int rid, string msg) => Dispatcher.Invoke(() =>
    {
        SetStatus($"خطای راه دور: {msg}", isError: true);
        _pendingOps.Remove(rid);
    });

    /// <summary>
    /// Any OK reply re-lists the current remote folder, even when its id has no label, so each
    /// finished mkdir, rename, delete or upload shows up.
    /// </summary>
    private void OnRemoteFsOk(int rid) => Dispatcher.Invoke(() =>
    {
        if (_pendingOps.TryGetValue(rid, out var label))
        {
            SetStatus($"موفق: {label}", isError: false);
            _pendingOps.Remove(rid);
        }
        NavigateRemote(_remotePath);
    });

    /// <summary>
    /// The file lands in the local disk, so the local pane is refreshed rather than the remote one.
    /// </summary>
    private void OnRemoteFileReceived(int rid, string localPath) => Dispatcher.Invoke(() =>
    {
        SetStatus($"دریافت شد: {Path.GetFileName(localPath)}", isError: false);
        NavigateLocal(_localPath);     // پانهٔ محلی را هم به‌روزرسانی کن
    });

    private void OnRemoteUp(object sender, RoutedEventArgs e)
    {
        if (_remote == null) return;
        if (string.IsNullOrEmpty(_remotePath)) return;
        // Trailing backslashes are removed so that "D:\Data\" and "D:\Data" give the same parent.
        var p = _remotePath.TrimEnd('\\');
        // ریشه‌های Windows مانند "C:" → برگرد به لیست ریشه‌ها
        if (p.Length <= 3 && p.Length >= 2 && p[1] == ':') { NavigateRemote(""); return; }
        var parent = Path.GetDirectoryName(p);
        NavigateRemote(string.IsNullOrEmpty(parent) ? "" : parent);
    }

    private void OnRemoteHome(object sender, RoutedEventArgs e) => NavigateRemote("");

    private void OnRemoteRefresh(object sender, RoutedEventArgs e) => NavigateRemote(_remotePath);

    private void OnRemoteDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (RemoteList.SelectedItem is not FsRow row) return;
        // Double-clicking a remote file does nothing; only folders navigate.
        if (row.IsDir) NavigateRemote(row.FullPath);
    }

    private void OnRemotePathKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) NavigateRemote(RemotePathBox.Text.Trim());
    }

    private void OnRemoteMkDir(object sender, RoutedEventArgs e)
    {
        // Refused at the root list, where there is no folder to create in.
        if (_remote == null || string.IsNullOrEmpty(_remotePath)) return;
        var name = PromptForName("نام پوشه‌ی جدید (راه دور):", "پوشه‌ی جدید");
        if (string.IsNullOrEmpty(name)) return;
        var full = Path.Combine(_remotePath, name);
        // The returned id keys the label used later by OnRemoteFsOk or OnRemoteFsError.
        var reqId = _remote.RequestRemoteMkDir(full);
        _pendingOps[reqId] = $"ساختِ پوشه {name}";
    }

    private void OnRemoteRename(object sender, RoutedEventArgs e)
    {
        if (_remote == null) return;
        if (RemoteList.SelectedItem is not FsRow row) return;
        var name = PromptForName("نام جدید:", row.Display.Replace("📁 ", "").Replace("📄 ", ""));
        if (string.IsNullOrEmpty(name)) return;
        // Sends the full source path and the bare new name; the remote side decides the
        // destination.
        var reqId = _remote.RequestRemoteRename(row.FullPath, name);
        _pendingOps[reqId] = $"تغییر نام {row.Display}";
    }

    private void OnRemoteDelete(object sender, RoutedEventArgs e)
    {
        if (_remote == null) return;
        var picked = RemoteList.SelectedItems.Cast<FsRow>().ToList();
        if (picked.Count == 0) return;
        if (MessageBox.Show(this, $"حذفِ {picked.Count} آیتم روی راه دور؟", "تأیید حذف",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        foreach (var row in picked)
        {
            // One request per item, so each OK reply triggers its own remote refresh.
            var reqId = _remote.RequestRemoteDelete(row.FullPath);
            _pendingOps[reqId] = $"حذف {row.Display}";
        }
    }

    // ───── کپی بین ستون‌ها ─────────────────────────────────────────────

    private void OnCopyLocalToRemote(object sender, RoutedEventArgs e)
    {
        if (_remote == null) { SetStatus("جلسه‌ی راه دور فعال نیست.", isError: true); return; }
        // Uploads need a real remote folder; the root list is refused.
        if (string.IsNullOrEmpty(_remotePath)) { SetStatus("ابتدا پوشه‌ی مقصد را در ستونِ راه دور انتخاب کنید.", isError: true); return; }

        var selected = LocalList.SelectedItems.Cast<FsRow>().ToList();
        if (selected.Count == 0) { SetStatus("چیزی برای ارسال انتخاب نشده.", isError: true); return; }

        int sentFiles = 0, sentDirs = 0;
        foreach (var row in selected)
        {
            if (row.IsDir)
            {
                // Folders and files use separate requests, both targeting the current remote
                // folder.
                var reqId = _remote.RequestRemotePutFolder(row.FullPath, _remotePath);
                _pendingOps[reqId] = $"ارسالِ پوشه {row.Display}";
                sentDirs++;
            }
            else
            {
                var reqId = _remote.RequestRemotePutFile(row.FullPath, _remotePath);
                _pendingOps[reqId] = $"ارسال {row.Display}";
                sentFiles++;
            }
        }
        SetStatus($"در حال ارسال به راه دور — {sentFiles} فایل، {sentDirs} پوشه ...", isError: false);
    }

    private void OnCopyRemoteToLocal(object sender, RoutedEventArgs e)
    {
        if (_remote == null) { SetStatus("جلسه‌ی راه دور فعال نیست.", isError: true); return; }
        // Downloads need a real local folder; the drive list is refused.
        if (string.IsNullOrEmpty(_localPath)) { SetStatus("ابتدا پوشه‌ی مقصد را در ستونِ محلی انتخاب کنید.", isError: true); return; }

        var selected = RemoteList.SelectedItems.Cast<FsRow>().ToList();
        if (selected.Count == 0) { SetStatus("چیزی برای دریافت انتخاب نشده.", isError: true); return; }

        int gotFiles = 0, gotDirs = 0;
        foreach (var row in selected)
        {
            if (row.IsDir)
            {
                // Folder downloads first create the local target. LocalFolderTargetFor rejects
                // names that would resolve outside the current local folder.
                var localTarget = LocalFolderTargetFor(row);
                if (localTarget == null)
                {
                    SetStatus($"نام نامعتبر: {row.Display}", isError: true);
                    continue;
                }
                try { Directory.CreateDirectory(localTarget); }
                catch (Exception ex) { SetStatus($"خطا: {ex.Message}", isError: true); continue; }
                var reqId = _remote.RequestRemoteGetFolder(row.FullPath, localTarget);
                _pendingOps[reqId] = $"دریافتِ پوشه {row.Display}";
                gotDirs++;
            }
            else
            {
                // Files are requested straight into the current local folder.
                var reqId = _remote.RequestRemoteGetFile(row.FullPath, _localPath);
                _pendingOps[reqId] = $"دریافت {row.Display}";
                gotFiles++;
            }
        }
        SetStatus($"در حال دریافت از راه دور — {gotFiles} فایل، {gotDirs} پوشه ...", isError: false);
    }

    // ───── Drag&Drop (لیست‌ها و Windows Explorer) ─────────────────────

    private void OnDragEnter(object sender, DragEventArgs e)
    {
        // Accepts shell file drops and internal row arrays, always as a copy.
        if (e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(typeof(FsRow[])))
            e.Effects = DragDropEffects.Copy;
        else
            e.Effects = DragDropEffects.None;
        e.Handled = true;
    }

    private void OnLocalListMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Position is taken relative to the window, matching the coordinates used in
        // StartDragIfNeeded.
        _dragStart = e.GetPosition(null);
        _dragSource = LocalList;
    }

    private void OnRemoteListMouseDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(null);
        _dragSource = RemoteList;
    }

    private void OnLocalListMouseMove(object sender, MouseEventArgs e) => StartDragIfNeeded(LocalList, e);
    private void OnRemoteListMouseMove(object sender, MouseEventArgs e) => StartDragIfNeeded(RemoteList, e);

    private void StartDragIfNeeded(ListView src, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        if (_dragSource != src) return;
        var pos = e.GetPosition(null);
        if (Math.Abs(pos.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(pos.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        // The selection is copied to an array, so the drag payload does not change if the list
        // refreshes.
        var selected = src.SelectedItems.Cast<FsRow>().ToArray();
        if (selected.Length == 0) return;

        try
        {
            // FsRow[] برای Drop داخلی؛ برای لیست محلی FileDrop هم برای Drop خارجی
            var data = new DataObject();
            data.SetData(typeof(FsRow[]), selected);
            // Only local rows also carry FileDrop paths, since remote paths do not exist on this
            // disk; this lets local rows drop onto the shell or the remote pane.
            if (src == LocalList) data.SetData(DataFormats.FileDrop, selected.Where(r => !string.IsNullOrEmpty(r.FullPath)).Select(r => r.FullPath).ToArray());
            // DoDragDrop blocks until the drop ends; any exception from the drag is swallowed.
            DragDrop.DoDragDrop(src, data, DragDropEffects.Copy);
        }
        catch { }
    }

    private void OnLocalDrop(object sender, DragEventArgs e)
    {
        // از Remote list کشیدن → Download به مسیر محلی فعلی
        if (e.Data.GetData(typeof(FsRow[])) is FsRow[] remoteRows && _dragSource == RemoteList)
        {
            // Remote rows need a session and a real local folder, or the drop is ignored without a
            // status message.
            if (_remote == null || string.IsNullOrEmpty(_localPath)) return;
            // Follows the same steps as OnCopyRemoteToLocal, but does not count files and folders
            // separately.
            foreach (var row in remoteRows)
            {
                if (row.IsDir)
                {
                    var target = LocalFolderTargetFor(row);
                    if (target == null)
                    {
                        SetStatus($"نام نامعتبر: {row.Display}", isError: true);
                        continue;
                    }
                    try { Directory.CreateDirectory(target); }
                    catch (Exception ex) { SetStatus($"خطا: {ex.Message}", isError: true); continue; }
                    var reqId = _remote.RequestRemoteGetFolder(row.FullPath, target);
                    _pendingOps[reqId] = $"دریافتِ پوشه {row.Display}";
                }
                else
                {
                    var reqId = _remote.RequestRemoteGetFile(row.FullPath, _localPath);
                    _pendingOps[reqId] = $"دریافت {row.Display}";
                }
            }
            SetStatus($"در حال دریافتِ {remoteRows.Length} آیتم ...", isError: false);
            return;
        }
        // از Windows Explorer → کپی به مسیر محلی فعلی
        // Only rows dragged from this local list are skipped; _dragSource keeps naming the list
        // last pressed, so a drop from the shell is recognised by carrying no rows.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && (_dragSource != LocalList || !e.Data.GetDataPresent(typeof(FsRow[]))))
        {
            // Shell drops need a real local folder; the drive list ignores them.
            if (string.IsNullOrEmpty(_localPath)) return;
            foreach (var path in files)
            {
                try
                {
                    // Paths that are neither a folder nor a file are skipped silently.
                    if (Directory.Exists(path))
                    {
                        // The trim keeps GetFileName from returning an empty name for a path
                        // ending in a backslash.
                        var dest = Path.Combine(_localPath, Path.GetFileName(path.TrimEnd('\\')));
                        CopyDirectoryRecursive(path, dest);
                    }
                    else if (File.Exists(path))
                    {
                        // Overwrite is off, so a name that already exists throws and is reported
                        // for that item only.
                        File.Copy(path, Path.Combine(_localPath, Path.GetFileName(path)), overwrite: false);
                    }
                }
                catch (Exception ex) { SetStatus($"خطا: {ex.Message}", isError: true); }
            }
            // Refreshes once after all copies, whether or not some failed.
            NavigateLocal(_localPath);
        }
    }

    private void OnRemoteDrop(object sender, DragEventArgs e)
    {
        // Drops at the remote root list or without a session are ignored without a status message.
        if (_remote == null || string.IsNullOrEmpty(_remotePath)) return;

        // محلی → راه دور
        if (e.Data.GetData(typeof(FsRow[])) is FsRow[] localRows && _dragSource == LocalList)
        {
            // Follows the same steps as OnCopyLocalToRemote.
            foreach (var row in localRows)
            {
                if (row.IsDir)
                {
                    var reqId = _remote.RequestRemotePutFolder(row.FullPath, _remotePath);
                    _pendingOps[reqId] = $"ارسالِ پوشه {row.Display}";
                }
                else
                {
                    var reqId = _remote.RequestRemotePutFile(row.FullPath, _remotePath);
                    _pendingOps[reqId] = $"ارسال {row.Display}";
                }
            }
            SetStatus($"در حال ارسال {localRows.Length} آیتم به راه دور ...", isError: false);
            return;
        }
        // از Windows Explorer → راه دور
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
        {
            // Shell paths are sent as given; per-item exceptions are swallowed, so a failure shows
            // no status.
            foreach (var path in files)
            {
                try
                {
                    if (Directory.Exists(path))
                    {
                        var reqId = _remote.RequestRemotePutFolder(path, _remotePath);
                        _pendingOps[reqId] = $"ارسالِ پوشه {Path.GetFileName(path)}";
                    }
                    else if (File.Exists(path))
                    {
                        var reqId = _remote.RequestRemotePutFile(path, _remotePath);
                        _pendingOps[reqId] = $"ارسال {Path.GetFileName(path)}";
                    }
                }
                catch { }
            }
            SetStatus("در حال ارسال از Explorer ...", isError: false);
        }
    }

    // ───── Helpers ──────────────────────────────────────────────────────

    /// <summary>مسیر پوشه‌ی مقصد محلی برای یک سطر راه دور؛ اگر بیرون از پوشه‌ی محلی فعلی باشد null.</summary>
    private string? LocalFolderTargetFor(FsRow row)
    {
        // The name comes from Display with the icon stripped and is resolved under the current
        // local folder. For base "C:\Dl", "Docs" gives "C:\Dl\Docs", while "..\x" gives relative
        // path "..\x" and returns null. An empty name gives "." and also returns null. Callers
        // check that _localPath is non-empty first.
        var name = row.Display.Replace("📁 ", "").Replace("📄 ", "");
        var baseDir = Path.GetFullPath(_localPath);
        var target = Path.GetFullPath(Path.Combine(baseDir, name));
        var rel = Path.GetRelativePath(baseDir, target);
        if (rel == "." || rel == ".." || Path.IsPathRooted(rel) ||
            rel.StartsWith(".." + Path.DirectorySeparatorChar) ||
            rel.StartsWith(".." + Path.AltDirectorySeparatorChar))
            return null;
        return target;
    }

    private static void CopyDirectoryRecursive(string src, string dest)
    {
        // The target is created first, then files are copied, then each subfolder recurses. With
        // overwrite off, the first existing file throws and stops the rest of that tree.
        Directory.CreateDirectory(dest);
        foreach (var f in Directory.EnumerateFiles(src))
            File.Copy(f, Path.Combine(dest, Path.GetFileName(f)), overwrite: false);
        foreach (var d in Directory.EnumerateDirectories(src))
            CopyDirectoryRecursive(d, Path.Combine(dest, Path.GetFileName(d)));
    }

    private void SetStatus(string text, bool isError)
    {
        // Errors use a fixed OrangeRed brush; other messages use the window's MutedBrush resource.
        StatusText.Text = text;
        StatusText.Foreground = isError
            ? System.Windows.Media.Brushes.OrangeRed
            : (System.Windows.Media.Brush)FindResource("MutedBrush");
    }

    /// <summary>باز کردن dialog کوچک برای ساختِ پوشه/تغییر نام.</summary>
    private string? PromptForName(string message, string initial)
        => InputDialog.Show(this, "ورودی", message, initial);
}

/// <summary>یک سطر Explorer — برای لیست‌های محلی و راه دور مشترک استفاده می‌شود.</summary>
public sealed class FsRow
{
    /// <summary>
    /// Includes the folder or file icon prefix; callers strip it with Replace to recover the plain
    /// name.
    /// </summary>
    public string Display  { get; }
    public string FullPath { get; }
    public bool   IsDir    { get; }
    public long   Size     { get; }
    public DateTime Modified { get; }

    /// <summary>
    /// Folders show no size, since their Size is always passed as zero.
    /// </summary>
    public string SizeText => IsDir ? "" : FileSizeFormatter.Format(Size);
    /// <summary>
    /// A default timestamp, used for drives and remote items without ticks, shows as blank.
    /// </summary>
    public string DateText => Modified == default ? "" : Modified.ToString("yyyy/MM/dd HH:mm");

    public FsRow(string display, string fullPath, bool isDir, long size, DateTime modified)
    {
        // The prefix is added once here, so every list shows the same icon scheme.
        Display = (isDir ? "📁 " : "📄 ") + display;
        FullPath = fullPath;
        IsDir = isDir;
        Size = size;
        Modified = modified;
    }
}
