using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session;

/// <summary>
/// کانال فرمان دستکاری فایل از راه‌دور — سمت کلاینتِ اشتراک‌گذاشته.
/// سرور یک پیام ListDir/GetFile/PutFile/MkDir/Delete/Rename می‌فرستد؛ این کلاس آن را روی
/// فایل‌سیستم محلی اجرا و نتیجه (لیست فایل‌ها یا وضعیت) را برمی‌گرداند. ارسال خودِ فایل‌ها
/// از مسیر [FileTransfer] انجام می‌شود.
/// </summary>
public sealed class RemoteFsHandler
{
    private readonly Action<SessionMessageType, byte[]> _send;
    private readonly SharedFolders _shares = new();
    private readonly FileTransfer _files;

    /// <summary>
    /// نام نمایشیِ یک اشتراک (مثل «SharedData (فقط خواندن)») را به مسیر واقعی‌اش
    /// برمی‌گرداند. اگر ورودی نام هیچ اشتراکی نباشد، null.
    /// </summary>
    private string? ResolveShareName(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        var toMatch = name;
        var suffixIdx = toMatch.IndexOf(" (فقط خواندن)", StringComparison.Ordinal);
        // A suffix at index 0 is left in place, so a name made only of the suffix matches no
        // share.
        if (suffixIdx > 0) toMatch = toMatch.Substring(0, suffixIdx);
        foreach (var e in _shares.Entries)
        {
            // Matching ignores case, so "shareddata" resolves the same as "SharedData".
            if (string.Equals(e.DisplayName, toMatch, StringComparison.OrdinalIgnoreCase))
                return e.FullPath;
        }
        return null;
    }

    // همانندسازی مسیرهایی که از UI می‌آیند: ممکن است پسوند نمایش داشته باشند
    private static string FromDriveRow(string tryPath)
    {
        // "C:" -> "C:\"
        if (tryPath.Length == 2 && tryPath[1] == ':')
            tryPath = tryPath + "\\";
        // "C:\ (Windows)" -> "C:\"; only a drive root is trimmed, so a folder "My (stuff)" stays
        // whole.
        var spaceIdx = tryPath.IndexOf(" (", StringComparison.Ordinal);
        var head = spaceIdx > 0 ? tryPath.Substring(0, spaceIdx) : null;
        if (head != null && Path.GetPathRoot(head) == head)
            tryPath = head;
        return tryPath;
    }

    /// <summary>اگر path داخل هیچ اشتراکی نبود (یا برای نوشتن فقط‌خواندنی بود)، یک RemoteFsError مناسب می‌فرستد و true برمی‌گرداند.</summary>
    private bool Deny(int id, string path, bool needWrite = false)
    {
        // The unshared check comes first, so a read-only share is reported as read-only only when
        // the path is inside it.
        if (!_shares.IsAllowed(path, out var readOnly))
        {
            _send(SessionMessageType.RemoteFsError, RemoteFsErrorPayload.Encode(id, "این مسیر به اشتراک گذاشته نشده است."));
            return true;
        }
        if (needWrite && readOnly)
        {
            _send(SessionMessageType.RemoteFsError, RemoteFsErrorPayload.Encode(id, "این مسیر فقط\u200Cخواندنی به اشتراک گذاشته شده."));
            return true;
        }
        return false;
    }

    public SharedFolders Shares => _shares;
    /// <summary>
    /// Pending upload destinations keyed by request id. Every access locks this dictionary.
    /// </summary>
    private readonly Dictionary<int, string> _pendingPuts = new();

    public RemoteFsHandler(FileTransfer files, Action<SessionMessageType, byte[]> send)
    {
        _files = files;
        _send = send;
        files.PutHandler = this;    // FEput uploads are placed through TryResolvePutDestination
    }

    public void HandleListDir(byte[] payload)
    {
        var (id, path) = RemoteListDirPayload.Decode(payload);
        try
        {
            // path خالی = «پوشه‌های اشتراکی من» (مجازی) — لیست اشتراک‌ها به‌جای یک پوشهٔ واقعی.
            if (string.IsNullOrEmpty(path))
            {
                // Unless everything is shared, the virtual root lists only share names, never
                // drives.
                if (!_shares.ShareEverything)
                {
                    // فقط مسیرهای اشتراک‌گذاشته‌شده را نشان بده، نه همهٔ درایوها
                    var shareOnly = new List<RemoteFsItem>();
                    foreach (var e in _shares.Entries)
                    {
                        string label = e.ReadOnly ? e.DisplayName + " (فقط خواندن)" : e.DisplayName;
                        shareOnly.Add(new RemoteFsItem(label, true, 0, 0));
                    }
                    _send(SessionMessageType.RemoteDirListing,
                        RemoteDirListingPayload.Encode(id, "", shareOnly.ToArray()));
                    return;
                }

                var drives = DriveInfo.GetDrives();
                var list = new List<RemoteFsItem>();
                foreach (var d in drives)
                {
                    try
                    {
                        // VolumeLabel can throw on a drive that isn't ready. The catch falls back
                        // to the bare drive name.
                        string label = d.IsReady && !string.IsNullOrEmpty(d.VolumeLabel)
                            ? d.Name + " (" + d.VolumeLabel + ")"
                            : d.Name;
                        list.Add(new RemoteFsItem(label, true, 0, 0));
                    }
                    catch { list.Add(new RemoteFsItem(d.Name, true, 0, 0)); }
                }
                _send(SessionMessageType.RemoteDirListing,
                    RemoteDirListingPayload.Encode(id, "", list.ToArray()));
                return;
            }

            // اگر مسیر نام نمایشی یک اشتراک است، آن را با مسیر واقعی عوض کن
            var resolved = ResolveShareName(path);
            if (resolved != null) path = resolved;

            // ENFORCE: فقط داخل اشتراک‌ها — روی همان مسیری که لیست می‌شود
            var tryPath = FromDriveRow(path);
            if (Deny(id, tryPath)) return;

            var dir = new DirectoryInfo(tryPath);
            if (!dir.Exists) { _send(SessionMessageType.RemoteFsError, RemoteFsErrorPayload.Encode(id, "پوشه پیدا نشد: " + tryPath)); return; }

            var items = new List<RemoteFsItem>();
            try
            {
                foreach (var d in dir.EnumerateDirectories())
                {
                    // A single unreadable entry is skipped rather than failing the whole listing.
                    try { items.Add(new RemoteFsItem(d.Name, true, 0, d.LastWriteTimeUtc.Ticks)); } catch { }
                }
                foreach (var f in dir.EnumerateFiles())
                {
                    try { items.Add(new RemoteFsItem(f.Name, false, f.Length, f.LastWriteTimeUtc.Ticks)); } catch { }
                }
            }
            catch (UnauthorizedAccessException)
            {
                _send(SessionMessageType.RemoteFsError, RemoteFsErrorPayload.Encode(id, "دسترسی به پوشه ندارید."));
                return;
            }

            // Replies with the full normalized path so the next request can build on it.
            _send(SessionMessageType.RemoteDirListing,
                RemoteDirListingPayload.Encode(id, dir.FullName, items.ToArray()));
        }
        catch (Exception e)
        {
            _send(SessionMessageType.RemoteFsError, RemoteFsErrorPayload.Encode(id, e.Message));
        }
    }

    public void HandleGetFile(byte[] payload)
    {
        var (id, fullPath, remoteName) = RemoteGetFilePayload.Decode(payload);
        // The share check runs before the existence check, so unshared paths get the same reply
        // whether they exist or not.
        if (Deny(id, fullPath)) return;
        try
        {
            if (!File.Exists(fullPath))
            {
                _send(SessionMessageType.RemoteFsError, RemoteFsErrorPayload.Encode(id, "فایل پیدا نشد."));
                return;
            }
            // پیشوند FE<id>| را به نام می‌زنیم تا ساپورتر بفهمد این فایل پاسخ کدام درخواست است.
            var tagged = $"FE{id}|{remoteName}";
            _files.SendFile(fullPath, _send, tagged);
        }
        catch (Exception e)
        {
            _send(SessionMessageType.RemoteFsError, RemoteFsErrorPayload.Encode(id, e.Message));
        }
    }

    public void HandlePutFile(byte[] payload)
    {
        var (id, destFolder) = RemotePutFilePayload.Decode(payload);
        if (Deny(id, destFolder, needWrite: true)) return;
        // فولدر مقصد باید وجود داشته باشد (Directory.CreateDirectory برای اطمینان)
        try
        {
            Directory.CreateDirectory(destFolder);
            // The entry is recorded before the OK reply, so a file sent after the OK already has
            // its destination.
            lock (_pendingPuts) _pendingPuts[id] = destFolder;
            _send(SessionMessageType.RemoteFsOk, RemoteFsOkPayload.Encode(id));
        }
        catch (Exception e)
        {
            _send(SessionMessageType.RemoteFsError, RemoteFsErrorPayload.Encode(id, e.Message));
        }
    }

    /// <summary>
    /// تشخیص می‌دهد که نام تگ‌خوردهٔ یک فایل ورودی مربوط به یک درخواست آپلود است یا خیر
    /// و در آن صورت پوشهٔ مقصد، نام ساده و شمارهٔ درخواست را برمی‌گرداند؛ وگرنه null.
    /// </summary>
    public string? TryResolvePutDestination(string taggedName, out string plainName, out int reqId)
    {
        plainName = taggedName;
        reqId = 0;
        // فرمت: FEput{id}|{folder}|{name}
        if (!taggedName.StartsWith("FEput", StringComparison.Ordinal)) return null;
        var sep1 = taggedName.IndexOf('|');
        // Requires at least one character between the five-letter "FEput" prefix and the first
        // '|', so the id span is never empty. For "FEput12|x|a.txt", sep1 is 7 and the id is
        // parsed from "12".
        if (sep1 < 6) return null;
        if (!int.TryParse(taggedName.AsSpan(5, sep1 - 5), out var id)) return null;
        var sep2 = taggedName.IndexOf('|', sep1 + 1);
        if (sep2 < 0) return null;
        // The middle segment between the two bars is ignored. The destination folder always comes
        // from the entry recorded by HandlePutFile.
        var name = taggedName.Substring(sep2 + 1);
        // Path.GetFileName drops any directory part, so a name like "..\a.txt" differs from its
        // result and is rejected. The file can only land directly in the recorded folder.
        if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name)) return null;
        string? folder;
        lock (_pendingPuts)
        {
            // Each upload entry is consumed once. A second file tagged with the same id finds
            // nothing and gets null.
            if (!_pendingPuts.TryGetValue(id, out folder)) return null;
            _pendingPuts.Remove(id);
        }
        plainName = name;
        reqId = id;
        return folder;
    }

    public void HandleMkDir(byte[] payload)
    {
        var (id, path) = RemoteMkDirPayload.Decode(payload);
        if (Deny(id, path, needWrite: true)) return;
        try
        {
            Directory.CreateDirectory(path);
            _send(SessionMessageType.RemoteFsOk, RemoteFsOkPayload.Encode(id));
        }
        catch (Exception e)
        {
            _send(SessionMessageType.RemoteFsError, RemoteFsErrorPayload.Encode(id, e.Message));
        }
    }

    public void HandleDelete(byte[] payload)
    {
        var (id, path) = RemoteDeletePayload.Decode(payload);
        if (Deny(id, path, needWrite: true)) return;
        try
        {
            // The directory is checked first, and recursive delete removes all of its contents.
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            else if (File.Exists(path)) File.Delete(path);
            else throw new FileNotFoundException("پیدا نشد.");
            _send(SessionMessageType.RemoteFsOk, RemoteFsOkPayload.Encode(id));
        }
        catch (Exception e)
        {
            _send(SessionMessageType.RemoteFsError, RemoteFsErrorPayload.Encode(id, e.Message));
        }
    }

    public void HandleRename(byte[] payload)
    {
        var (id, path, newName) = RemoteRenamePayload.Decode(payload);
        if (Deny(id, path, needWrite: true)) return;
        try
        {
            // Rejects any name with a directory part, so a rename cannot move the entry out of its
            // parent.
            if (newName != Path.GetFileName(newName))
            {
                _send(SessionMessageType.RemoteFsError, RemoteFsErrorPayload.Encode(id, "نام نامعتبر است."));
                return;
            }
            // The destination is always a sibling in the same parent folder.
            var dst = Path.Combine(Path.GetDirectoryName(path) ?? "", newName);
            if (Directory.Exists(path)) Directory.Move(path, dst);
            else if (File.Exists(path)) File.Move(path, dst, overwrite: false);
            else throw new FileNotFoundException("پیدا نشد.");
            _send(SessionMessageType.RemoteFsOk, RemoteFsOkPayload.Encode(id));
        }
        catch (Exception e)
        {
            _send(SessionMessageType.RemoteFsError, RemoteFsErrorPayload.Encode(id, e.Message));
        }
    }

    /// <summary>
    /// پوشه را بازگشتی می‌خواند و هر فایل را با مسیر نسبی نسبت‌به ریشهٔ پوشه می‌فرستد.
    /// همهٔ فایل‌ها و حجم کل پیش از شروع ارسال شمرده می‌شوند تا UI بتواند پیشرفتِ کل
    /// (نه فقط فایل فعلی) را نمایش دهد.
    /// </summary>
    public void HandleGetFolder(byte[] payload)
    {
        var (id, folderPath) = RemoteGetFolderPayload.Decode(payload);
        // The explorer's root rows send a share's label or a drive row, as to HandleListDir.
        folderPath = ResolveShareName(folderPath) ?? folderPath;
        folderPath = FromDriveRow(folderPath);
        if (Deny(id, folderPath)) return;
        try
        {
            if (!Directory.Exists(folderPath))
            {
                _send(SessionMessageType.RemoteFsError, RemoteFsErrorPayload.Encode(id, "پوشه پیدا نشد."));
                return;
            }
            var root = new DirectoryInfo(folderPath);
            var files = new List<FileInfo>();
            var dirs = new List<string>();
            long total = 0;
            // Enumeration runs before Task.Run, so the counts sent in RemoteFolderStart are fixed
            // and any failure here reaches the outer catch.
            EnumerateRecursive(root, "", dirs, files, ref total);
            // ارسال روی رشتهٔ پس‌زمینه
            Task.Run(() =>
            {
                try
                {
                    _send(SessionMessageType.RemoteFolderStart,
                        RemoteFolderStartPayload.Encode(id, root.Name, files.Count, total));

                    // اول زیرپوشه‌ها (برای کپی همان ساختار، حتی پوشه‌های خالی)
                    foreach (var rel in dirs)
                    {
                        _send(SessionMessageType.RemoteFolderMkDir,
                            RemoteFolderMkDirPayload.Encode(id, rel));
                    }

                    foreach (var fi in files)
                    {
                        // With root C:\S\Docs and file C:\S\Docs\a\b.txt, rel is "a\b.txt" and the
                        // tag is "FOLD7|a\b.txt" for request 7.
                        var rel = Path.GetRelativePath(root.FullName, fi.FullName);
                        var tagged = $"FOLD{id}|{rel}";
                        // Waiting keeps FolderEnd behind the file data on the wire.
                        _files.SendFile(fi.FullName, _send, tagged).Wait();
                    }

                    // Sent only if every MkDir and file send finished without throwing.
                    _send(SessionMessageType.RemoteFolderEnd, RemoteFolderEndPayload.Encode(id));
                }
                catch (Exception ex)
                {
                    _send(SessionMessageType.RemoteFsError, RemoteFsErrorPayload.Encode(id, ex.Message));
                }
            });
        }
        catch (Exception e)
        {
            _send(SessionMessageType.RemoteFsError, RemoteFsErrorPayload.Encode(id, e.Message));
        }
    }

    /// <summary>
    /// Depth-first walk that adds a folder to dirs before visiting its children, so "a" always
    /// precedes "a\b". A folder that cannot be read still keeps its own entry but contributes no
    /// files. Failures are swallowed at every level.
    /// </summary>
    private static void EnumerateRecursive(DirectoryInfo dir, string relBase,
        List<string> dirs, List<FileInfo> files, ref long total)
    {
        try
        {
            foreach (var f in dir.EnumerateFiles())
            {
                // total sums only the files that were added, so the reported size matches the file
                // list.
                try { files.Add(f); total += f.Length; } catch { }
            }
            foreach (var d in dir.EnumerateDirectories())
            {
                try
                {
                    var childRel = string.IsNullOrEmpty(relBase) ? d.Name : Path.Combine(relBase, d.Name);
                    dirs.Add(childRel);
                    EnumerateRecursive(d, childRel, dirs, files, ref total);
                }
                catch { }
            }
        }
        catch { }
    }
}
