using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace RemoteDesk.Client.Session;

/// <summary>
/// <b>شیءِ دادهٔ کلیپ‌بورد برای فایل‌های طرفِ مقابل / clipboard data object for remote files.</b>
/// «مشخصاتِ فایل» را بی‌درنگ در <c>FileGroupDescriptorW</c> می‌دهد و محتوا را تنها وقتی Explorer
/// با <c>FileContents</c> بخواهد، از فایلِ موقتِ در حالِ دانلود می‌خواند.
/// Presents descriptors immediately and reads the local temporary file only when the shell requests
/// bytes, so large copies can be pasted while they are still arriving.
/// </summary>
[ComVisible(true)]
public sealed class VirtualFileDataObject : IDataObject, IDataObjectAsyncCapability
{
    static readonly short CF_FILEDESCRIPTORW      = RegisterFormat("FileGroupDescriptorW");
    static readonly short CF_FILECONTENTS         = RegisterFormat("FileContents");
    static readonly short CF_PREFERREDDROPEFFECT  = RegisterFormat("Preferred DropEffect");

    const int  DROPEFFECT_COPY                    = 1;
    const uint FD_ATTRIBUTES                      = 0x00000004;
    const uint FD_FILESIZE                        = 0x00000040;
    const uint FD_PROGRESSUI                      = 0x00004000;
    const uint FILE_ATTRIBUTE_DIRECTORY           = 0x00000010;
    const uint FILE_ATTRIBUTE_NORMAL              = 0x00000080;
    const int  FILEDESCRIPTORW_SIZE               = 592;      // 72 + 2x260
    const int  MAX_PATH                           = 260;

    const int S_OK                     = 0;
    const int E_NOTIMPL                = unchecked((int)0x80004001);
    const int DV_E_FORMATETC           = unchecked((int)0x80040064);
    const int DV_E_LINDEX              = unchecked((int)0x80040068);
    const int DV_E_TYMED               = unchecked((int)0x80040069);
    const int OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);
    const int DATA_S_SAMEFORMATETC     = 0x00040130;

    readonly List<Entry> _entries = new();
    readonly Func<bool> _requestFiles;
    readonly Action<string>? _log;
    int _requested;
    int _inOperation;
    int _asyncMode = 1;

    public VirtualFileDataObject(IReadOnlyList<(string WireName, long Size)> files,
                                 Func<bool> requestFiles,
                                 Action<string>? log = null)
    {
        _requestFiles = requestFiles;
        _log = log;
        int dropped = 0;
        foreach (var (wireName, size) in files)
        {
            var descName = FileTransfer.SafeRelativePath(wireName);
            // cFileName holds 260 UTF-16 units including the terminator, so only names under 260
            // are kept. This guarantees the NUL fits when the descriptor is built.
            if (descName.Length >= MAX_PATH) { dropped++; continue; }
            // A negative size marks a directory; a directory gets no RemoteFileState and no
            // content.
            var isDir = size < 0;
            _entries.Add(new Entry
            {
                WireName = wireName,
                DescName = descName,
                IsDirectory = isDir,
                State = isDir ? null : new RemoteFileState(descName, size),
            });
        }
        if (dropped > 0) _log?.Invoke($"⚠ {dropped} مورد به‌خاطرِ مسیرِ بیش از حد طولانی کنار گذاشته شد.");
    }

    // ----- مشترک با رشتهٔ دانلود / shared with the download thread -----

    IEnumerable<RemoteFileState> FileStates() { foreach (var e in _entries) if (e.State != null) yield return e.State; }

    /// <summary>یک فایل شروع شد: مسیر و حجمِ واقعی به آن می\u200Cچسبد / a file started.</summary>
    public void OnFileStarted(string wireName, string destPath, long size)
    {
        lock (_entries)
        {
            // ۱) همان wireName که هنوز مُعلّق است.
            foreach (var e in _entries)
            {
                var st = e.State;
                // A pending entry whose wire name matches, ignoring case, takes the path first.
                // Otherwise the first pending file takes it. When nothing is pending, the call is
                // ignored.
                if (st != null && st.DestPath == null && string.Equals(e.WireName, wireName, StringComparison.OrdinalIgnoreCase))
                { st.AttachPath(destPath, size); return; }
            }
            // ۲) در غیرِ این صورت، نخستین فایلِ معلّق.
            foreach (var e in _entries)
            {
                var st = e.State;
                if (st != null && st.DestPath == null) { st.AttachPath(destPath, size); return; }
            }
        }
    }

    public void OnFileFinished(string destPath, bool ok)
    {
        lock (_entries)
        {
            foreach (var st in FileStates())
                if (string.Equals(st.DestPath, destPath, StringComparison.OrdinalIgnoreCase)) { st.Finish(ok); return; }
        }
    }

    /// <summary>کل دسته پایان یافت — هر فایلِ باقیمانده را ناموفق می\u200Cکند / finish pending files.</summary>
    public void OnGroupEnded()
    {
        lock (_entries) foreach (var st in FileStates()) if (!st.IsFinished) st.Finish(false);
    }

    /// <summary>همهٔ فایل‌ها ناموفق — وقتی درخواست رد شد / fail every file after request failure.</summary>
    public void FailAll()
    {
        lock (_entries) foreach (var st in FileStates()) st.Finish(false);
    }

    /// <summary>همهٔ ریشه\u200Cهای Temp که فایلی از این داده به آن‌ها تعلّق دارد / temp roots owned by this object.</summary>
    public IEnumerable<string> TempDirectories()
    {
        var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        lock (_entries)
            foreach (var st in FileStates())
            {
                if (st.DestPath is null) continue;
                try
                {
                    // ریشهٔ «PeldeNor-Clip\{id}» را بالا برو و بشناس — نه صرفاً نام پوشهٔ والدِ مستقیم را.
                    var d = new DirectoryInfo(Path.GetDirectoryName(st.DestPath)!);
                    // This climbs to the direct child of PeldeNor-Clip. For example,
                    // ...\PeldeNor-Clip\abc\sub\f.txt gives ...\PeldeNor-Clip\abc. Without such an
                    // ancestor, the walk stops at the root and nothing is added.
                    while (d.Parent is not null && !string.Equals(d.Parent.Name, "PeldeNor-Clip", StringComparison.OrdinalIgnoreCase))
                        d = d.Parent;
                    if (d.Parent is not null) dirs.Add(d.FullName);
                }
                catch { }
            }
        return dirs;
    }

    // ----- رابطِ IDataObject / IDataObject interface -----

    void EnsureRequested()
    {
        // Interlocked makes concurrent GetData calls send one request. A failed request also
        // counts, so it is never retried; its files are failed, and reads report STG_E_READFAULT.
        if (Interlocked.Exchange(ref _requested, 1) != 0) return;   // درخواست هر دسته فقط یکبار / once per clipboard set
        bool ok = false;
        // An exception from the callback counts as a failed request.
        try { ok = _requestFiles(); } catch { }
        int count;
        lock (_entries) count = FileStates().Count();
        _log?.Invoke(ok ? $"📥 Explorer محتوای کلیپ‌بورد را خواست — درخواست به طرفِ مقابل رفت ({count} فایل)."
                        : "⚠ درخواستِ محتوای کلیپ‌بورد ناموفق بود — Paste با خطا تمام می‌شود.");
        if (!ok) FailAll();
    }

    public void GetData(ref FORMATETC format, out STGMEDIUM medium)
    {
        medium = new STGMEDIUM();
        if (format.cfFormat == CF_FILEDESCRIPTORW && (format.tymed & TYMED.TYMED_HGLOBAL) != 0)
        {
            medium.tymed = TYMED.TYMED_HGLOBAL;
            medium.unionmember = BuildFileGroupDescriptor();
        }
        else if (format.cfFormat == CF_FILECONTENTS && (format.tymed & TYMED.TYMED_ISTREAM) != 0)
        {
            var index = format.lindex;
            RemoteFileState? state = null;
            // Directory entries have no state, so their index yields DV_E_LINDEX, as does any
            // index outside 0..Count-1.
            lock (_entries) if (index >= 0 && index < _entries.Count) state = _entries[index].State;
            if (state is null) Marshal.ThrowExceptionForHR(DV_E_LINDEX);
            // The remote transfer starts only when bytes are first requested, not when descriptors
            // are read.
            EnsureRequested();
            // Each request gets a new stream at position 0, so repeated requests for one index
            // read independently.
            var stream = new RemoteFileStream(state!, 0);
            medium.tymed = TYMED.TYMED_ISTREAM;
            // The interface pointer goes out in the medium, and the receiver releases it.
            medium.unionmember = Marshal.GetComInterfaceForObject(stream, typeof(IStream));
        }
        else if (format.cfFormat == CF_PREFERREDDROPEFFECT && (format.tymed & TYMED.TYMED_HGLOBAL) != 0)
        {
            medium.tymed = TYMED.TYMED_HGLOBAL;
            medium.unionmember = AllocDword(DROPEFFECT_COPY);
        }
        else Marshal.ThrowExceptionForHR(DV_E_FORMATETC);
    }

    public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium) => Marshal.ThrowExceptionForHR(E_NOTIMPL);

    public int QueryGetData(ref FORMATETC format)
    {
        if (format.cfFormat == CF_FILEDESCRIPTORW || format.cfFormat == CF_PREFERREDDROPEFFECT)
            return (format.tymed & TYMED.TYMED_HGLOBAL) != 0 ? S_OK : DV_E_TYMED;
        if (format.cfFormat == CF_FILECONTENTS)
        {
            if ((format.tymed & TYMED.TYMED_ISTREAM) == 0) return DV_E_TYMED;
            // Directories are reported as having no FileContents.
            lock (_entries) return format.lindex >= 0 && format.lindex < _entries.Count
                && !_entries[format.lindex].IsDirectory ? S_OK : DV_E_LINDEX;
        }
        return DV_E_FORMATETC;
    }

    public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut)
    { formatOut = formatIn; formatOut.ptd = IntPtr.Zero; return DATA_S_SAMEFORMATETC; }

    public void SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release)
    {
        // Data sent in is discarded. The medium is still released when ownership passes here; a
        // later GetData for that format gets DV_E_FORMATETC.
        if (release) { try { ReleaseStgMedium(ref medium); } catch { } }   // پیست خود داده\u200Cای نمی\u200Cفرستد / nothing goes back
    }

    public IEnumFORMATETC EnumFormatEtc(DATADIR direction)
    {
        if (direction != DATADIR.DATADIR_GET) Marshal.ThrowExceptionForHR(E_NOTIMPL);
        // An lindex of -1 advertises the format for all items.
        return new FormatEnumerator(new[]
        {
            Fmt(CF_FILEDESCRIPTORW, TYMED.TYMED_HGLOBAL, -1),
            Fmt(CF_FILECONTENTS, TYMED.TYMED_ISTREAM, -1),
            Fmt(CF_PREFERREDDROPEFFECT, TYMED.TYMED_HGLOBAL, -1),
        });
    }

    public int DAdvise(ref FORMATETC pFormatetc, ADVF advf, IAdviseSink adviseSink, out int connection)
    {
        connection = 0; return OLE_E_ADVISENOTSUPPORTED;
    }

    public void DUnadvise(int connection) => Marshal.ThrowExceptionForHR(OLE_E_ADVISENOTSUPPORTED);

    public int EnumDAdvise(out IEnumSTATDATA enumAdvise)
    { enumAdvise = null!; return OLE_E_ADVISENOTSUPPORTED; }

    // ----- IDataObjectAsyncCapability -----

    public void SetAsyncMode(int fDoOpAsync) => _asyncMode = fDoOpAsync;
    public void GetAsyncMode(out int pfIsOpAsync) => pfIsOpAsync = _asyncMode;
    public void StartOperation(IntPtr pbcReserved) => _inOperation = 1;
    public void InOperation(out int pfInAsyncOp) => pfInAsyncOp = _inOperation;
    public void EndOperation(int hResult, IntPtr pbcReserved, uint dwEffects)
    {
        _inOperation = 0;
        _log?.Invoke(hResult >= 0 ? "✅ Paste ِ Explorer تمام شد." : $"⚠ Paste ِ Explorer با خطا تمام شد (0x{hResult:X8}).");
    }

    // ----- سازنده\u200Cها و رجیستر / builders -----

    static FORMATETC Fmt(short cf, TYMED tymed, int lindex) => new()
    { cfFormat = cf, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = lindex, ptd = IntPtr.Zero, tymed = tymed };

    /// <summary>
    /// Registered IDs are 0xC000 or above, so the cast gives a negative short. Comparisons still
    /// match because cfFormat is also a short.
    /// </summary>
    static short RegisterFormat(string name) => (short)RegisterClipboardFormatW(name);

    // FILEGROUPDESCRIPTORW: شمارنده و سپس آرایهٔ FILEDESCRIPTORW.
    nint BuildFileGroupDescriptor()
    {
        List<Entry> entries;
        // A snapshot, so that allocation and writing happen outside the lock.
        lock (_entries) entries = new List<Entry>(_entries);
        var count   = entries.Count;
        // Four bytes of count, then one fixed-size record per entry: 3 entries need 4 + 3×592 =
        // 1780 bytes.
        var size    = 4 + count * FILEDESCRIPTORW_SIZE;
        // ZEROINIT leaves every field not written below (times, CLSID, the rest of the name) at
        // zero.
        var hGlobal = GlobalAlloc(GMEM_MOVEABLE | GMEM_ZEROINIT, (nuint)size);
        if (hGlobal == IntPtr.Zero) throw new OutOfMemoryException();
        var ptr = GlobalLock(hGlobal);
        try
        {
            Marshal.WriteInt32(ptr, count);
            for (var i = 0; i < count; i++)
            {
                var e = entries[i];
                var entryPtr = ptr + 4 + (i * FILEDESCRIPTORW_SIZE);
                // dwFlags در آفست ۰، dwFileAttributes در ۳۶، nFileSizeHigh/Low در ۶۴/۶۸
                if (e.IsDirectory)
                {
                    // Directories set no FD_FILESIZE, so their size fields stay zero.
                    Marshal.WriteInt32(entryPtr, 0, (int)(FD_PROGRESSUI | FD_ATTRIBUTES));
                    Marshal.WriteInt32(entryPtr, 36, (int)FILE_ATTRIBUTE_DIRECTORY);
                }
                else
                {
                    // The size is split into two halves. For example, 5 GiB = 0x140000000 gives
                    // high 1 and low 0x40000000.
                    var fileSize = Math.Max(0, e.State!.Size);
                    Marshal.WriteInt32(entryPtr, 0, (int)(FD_PROGRESSUI | FD_ATTRIBUTES | FD_FILESIZE));
                    Marshal.WriteInt32(entryPtr, 36, (int)FILE_ATTRIBUTE_NORMAL);
                    Marshal.WriteInt32(entryPtr, 64, (int)(fileSize >> 32));
                    Marshal.WriteInt32(entryPtr, 68, (int)(fileSize & 0xFFFFFFFFL));
                }
                // cFileName در آفست ۷۲ (۲۶۰ WCHAR = ۵۲۰ بایت)
                var nameBytes = System.Text.Encoding.Unicode.GetBytes(e.DescName + '\0');
                Marshal.Copy(nameBytes, 0, entryPtr + 72, Math.Min(nameBytes.Length, MAX_PATH * 2));
            }
        }
        finally { GlobalUnlock(hGlobal); }
        // Ownership of the handle passes to the receiver of the STGMEDIUM.
        return hGlobal;
    }

    static nint AllocDword(int value)
    {
        var hGlobal = GlobalAlloc(GMEM_MOVEABLE | GMEM_ZEROINIT, 4);
        if (hGlobal == IntPtr.Zero) throw new OutOfMemoryException();
        var p = GlobalLock(hGlobal);
        try { Marshal.WriteInt32(p, value); } finally { GlobalUnlock(hGlobal); }
        return hGlobal;
    }

    // --- واردهای ویندوز / Win32 imports ---

    const uint GMEM_MOVEABLE = 0x0002, GMEM_ZEROINIT = 0x0040;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterClipboardFormatW(string lpszFormat);
    [DllImport("kernel32.dll")] static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);
    [DllImport("kernel32.dll")] static extern nint GlobalLock(nint hMem);
    [DllImport("kernel32.dll")] static extern bool GlobalUnlock(nint hMem);
    [DllImport("ole32.dll")]    static extern void ReleaseStgMedium(ref STGMEDIUM pmedium);

    sealed class Entry
    {
        public required string WireName { get; init; }
        public required string DescName { get; init; }
        public required bool IsDirectory { get; init; }
        public RemoteFileState? State { get; init; }
    }
}

/// <summary>
/// <b>فایل، وقتی از طرفِ مقابل هنوز نرسیده.</b> the promised file before its content landed.
/// مسیرِ فایلِ موقت و حجمِ واقعی پس از شروعِ دانلود به آن می‌چسبد و پایانِ موفق یا ناموفق را نگه می‌دارد.
/// </summary>
public sealed class RemoteFileState
{
    public string Name { get; }
    public long Size { get; private set; }                 // حجمِ واقعیِ مبدأ — پس از شروعِ فایل تصحیح می‌شود / exact size
    public string? DestPath => _destPath;                  // تا شروعِ فایل null است / null while pending
    public bool IsFinished => _finished;
    public bool Ok => _ok;

    readonly ManualResetEventSlim _signal = new(false);
    volatile string? _destPath;
    volatile bool _finished, _ok;

    public RemoteFileState(string name, long size) { Name = name; Size = size; }

    internal void AttachPath(string destPath, long size)
    {
        // A negative size leaves the size from the listing in place.
        if (size >= 0) Size = size;                        // حجمِ واقعیِ بایت‌ها / exact wire byte count
        _destPath = destPath;
        _signal.Set();                                     // خواننده می\u200Cتواند فایل را باز کند / reader can open it
    }

    internal void Finish(bool ok)
    {
        // The first result wins. FailAll and OnGroupEnded therefore never overturn a file that
        // already finished.
        if (_finished) return;
        // _ok is written before the volatile _finished, so a reader that sees IsFinished also sees
        // the matching Ok.
        _ok = ok;
        _finished = true;
        _signal.Set();
    }

    /// <summary>
    /// <b>انتظارِ خواننده تا آمدنِ چیزی تازه.</b> block a reader till something new arrives.
    /// حداکثر ۱۰۰ میلی‌ثانیه منتظر می‌ماند و تا پایان نیامده، سیگنال را <c>Reset</c> می‌کند.
    /// Waits up to 100 ms; once finished the signal stays set so readers no longer block.
    /// </summary>
    internal void WaitForChange()
    {
        // The 100 ms cap is what picks up newly written bytes: the signal only fires on attach and
        // finish, not as the file grows.
        _signal.Wait(100);
        // Once finished, the signal stays set, so later waits return at once.
        if (!_finished) _signal.Reset();
    }
}

/// <summary>
/// <see cref="IStream"/> برای یک فایلِ <i>هنوز نازل نشده</i> / a readable stream over an in-flight file.
/// </summary>
[ComVisible(true)]
public sealed class RemoteFileStream : IStream
{
    const int STGTY_STREAM = 2, STATFLAG_NONAME = 1;
    const int STG_E_READFAULT        = unchecked((int)0x8003001E);
    const int STG_E_ACCESSDENIED     = unchecked((int)0x80030005);
    const int STG_E_INVALIDFUNCTION  = unchecked((int)0x80030001);
    const int E_NOTIMPL              = unchecked((int)0x80004001);

    readonly RemoteFileState _state;
    long _pos;

    public RemoteFileStream(RemoteFileState state, long pos = 0) { _state = state; _pos = pos; }

    public void Read(byte[] pv, int cb, IntPtr pcbRead)
    {
        var total = 0;
        while (total < cb)
        {
            // End of file is decided by the declared Size, not the temp file's length, so a file
            // that is still growing does not end the stream early.
            if (_pos >= _state.Size) break;                 // پایانِ فایل / EOF
            var path = _state.DestPath;
            if (path is not null)
            {
                try
                {
                    // The file is reopened on every pass, with Write and Delete sharing, so the
                    // download can keep writing to it; a buffer size of 1 turns off buffering, so
                    // Length is the current size on disk.
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1, false);
                    var avail = fs.Length - _pos;
                    if (avail > 0)
                    {
                        fs.Seek(_pos, SeekOrigin.Begin);
                        var want = (int)Math.Min(cb - total, avail);
                        var n = fs.Read(pv, total, want);
                        if (n > 0) { _pos += n; total += n; continue; }
                    }
                }
                catch { }                                   // قفل یا ریس — چند میلی\u200Cثانیه دیگر دوباره امتحان / retry briefly
            }
            // A successful finish ends the read even below Size, so a file shorter than declared
            // reads as truncated.
            if (_state.IsFinished)
            {
                if (_state.Ok) break;
                // On failure, the bytes read in this call are not reported, because pcbRead is
                // written only on the normal path.
                Marshal.ThrowExceptionForHR(STG_E_READFAULT);   // دانلود ناموفق بود / transfer failed
                break;
            }
            // Partial data is returned instead of blocking; the caller asks again for the rest.
            if (total > 0) break;                           // اگر چیزی خوانده شد، همان را برگردان / return what we have
            _state.WaitForChange();
        }
        if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, total);
    }

    public void Write(byte[] pv, int cb, IntPtr pcbWritten) => Marshal.ThrowExceptionForHR(STG_E_ACCESSDENIED);

    public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
    {
        long np;
        switch (dwOrigin)
        {
            case 0: np = dlibMove; break;                   // STREAM_SEEK_SET
            case 1: np = _pos + dlibMove; break;            // STREAM_SEEK_CUR
            // The end is taken from the current Size, which can change once the file starts.
            case 2: np = _state.Size + dlibMove; break;     // STREAM_SEEK_END
            // An unknown origin leaves the position unchanged.
            default: np = _pos; break;
        }
        // Negative results clamp to 0. There is no upper clamp: past Size, Read returns 0 bytes.
        if (np < 0) np = 0;
        _pos = np;
        if (plibNewPosition != IntPtr.Zero) Marshal.WriteInt64(plibNewPosition, _pos);
    }

    // جریان فقط‌خواندنی است / read-only stream
    public void SetSize(long libNewSize) => Marshal.ThrowExceptionForHR(E_NOTIMPL);

    public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
    {
        var buffer   = new byte[64 * 1024];
        long totalRead = 0, totalWritten = 0;
        IntPtr tmpRead = Marshal.AllocHGlobal(4), tmpWrite = Marshal.AllocHGlobal(4);
        try
        {
            while (cb > 0)
            {
                // With cb = 100000, this copies 65536 and then 34464.
                var want = (int)Math.Min(buffer.Length, cb);
                Read(buffer, want, tmpRead);
                var n = Marshal.ReadInt32(tmpRead);
                // This stops at end of data. A failed transfer throws from Read, leaving the out
                // counts unwritten.
                if (n <= 0) break;
                pstm.Write(buffer, n, tmpWrite);
                totalRead += n; totalWritten += Marshal.ReadInt32(tmpWrite);
                cb -= n;
            }
        }
        finally { Marshal.FreeHGlobal(tmpRead); Marshal.FreeHGlobal(tmpWrite); }
        if (pcbRead != IntPtr.Zero) Marshal.WriteInt64(pcbRead, totalRead);
        if (pcbWritten != IntPtr.Zero) Marshal.WriteInt64(pcbWritten, totalWritten);
    }

    public void Commit(int grfCommitFlags) { }
    public void Revert() { }
    public void LockRegion(long libOffset, long cb, int dwLockType) => Marshal.ThrowExceptionForHR(STG_E_INVALIDFUNCTION);
    public void UnlockRegion(long libOffset, long cb, int dwLockType) => Marshal.ThrowExceptionForHR(STG_E_INVALIDFUNCTION);

    public void Stat(out STATSTG pstatstg, int grfStatFlag)
    {
        pstatstg = new STATSTG
        {
            type = STGTY_STREAM, cbSize = _state.Size,
            pwcsName = (grfStatFlag & STATFLAG_NONAME) != 0 ? null : Path.GetFileName(_state.Name),
            grfMode = 0,                                    // STGM_READ
        };
    }

    /// <summary>
    /// The clone shares the file state but keeps its own position.
    /// </summary>
    public void Clone(out IStream ppstm) => ppstm = new RemoteFileStream(_state, _pos);
}

/// <summary>شمارشِ فرمت/Enumeration of supported formats.</summary>
[ComVisible(true)]
internal sealed class FormatEnumerator : IEnumFORMATETC
{
    const int S_OK = 0, S_FALSE = 1;

    readonly FORMATETC[] _formats;
    int _index;
    public FormatEnumerator(FORMATETC[] formats) => _formats = formats;

    public int Next(int celt, FORMATETC[] rgelt, int[] pceltFetched)
    {
        int fetched = 0;
        while (fetched < celt && _index < _formats.Length) rgelt[fetched++] = _formats[_index++];
        if (pceltFetched is { Length: > 0 }) pceltFetched[0] = fetched;
        // S_FALSE (1) when fewer than celt items remain.
        return (fetched == celt) ? S_OK : S_FALSE;          // S_FALSE = ۱
    }
    /// <summary>
    /// Skip clamps at the end and returns S_FALSE once nothing remains.
    /// </summary>
    public int Skip(int celt) { _index = Math.Min(_formats.Length, _index + celt); return _index >= _formats.Length ? S_FALSE : S_OK; }
    public int Reset() { _index = 0; return S_OK; }
    public void Clone(out IEnumFORMATETC newEnum) => newEnum = new FormatEnumerator(_formats) { _index = _index };
}
