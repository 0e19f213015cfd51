/*
 * Decodes H.264 access units into frozen Bgra32 WPF bitmaps through a Media Foundation decoder
 * transform. Decode is the entry point: it builds or rebuilds the transform when the frame size
 * changes, wraps the bytes in a timestamped input sample, feeds it, and drains at most one NV12
 * frame. The frame is cropped to the logical size and converted row by row to BGRA. A single lock
 * serializes decoding and Dispose, and teardown releases the output sample before the transform.
 */
using System.Windows.Media.Imaging;
using RemoteDesk.Client.Session.Capture.MediaFoundation;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session.Capture;

/// <summary>
/// رمزگشای H.264 با Media Foundation.
/// یک CMSH264DecoderMFT: ورودی AU، خروجیِ NV12، و سپس
/// تبدیل به BitmapSource از نوعِ Bgra32 (فریزشده).
/// </summary>
public sealed class H264VideoDecoder : IVideoDecoder, IDisposable
{
    public FrameCodec Codec => FrameCodec.H264;
    /// <summary>
    /// Logical size requested by the caller. It is compared on every call to detect a resolution
    /// change.
    /// </summary>
    private int _width, _height; // عرضِ منطقی (شاید کمتر از منبع که نسبت به کدک تراز شده)

    // ===== شیِ کنترل و وضعیتِ جریان ======================================
    private IMFTransform? _mft;
    /// <summary>
    /// True when the transform allocates its own output samples. ProcessOutput then receives a null
    /// sample pointer, and the caller must release whatever it returns.
    /// </summary>
    private bool _mftProvidesSamples;
    private int _outStride;
    /// <summary>
    /// For a 1920×1080 stream the decoder may report 1920×1088. The extra rows are cropped away
    /// during conversion.
    /// </summary>
    private int _decW, _decH;     // ابعادِ قابِ تراز شدهٔ خروجیِ رمزگشا
    private IMFSample? _outSample;
    private IMFMediaBuffer? _outBuffer;
    private int _outBufferSize;
    /// <summary>
    /// Raw IUnknown pointer for _outSample, placed directly into the output buffer struct. It holds
    /// its own reference.
    /// </summary>
    private IntPtr _outSampleUnk = IntPtr.Zero;
    private long _timeStamp;
    /// <summary>
    /// In 100-nanosecond units: 10,000,000 / 15 gives 666,666 per frame.
    /// </summary>
    private long _frameDuration;
    private int _fps = 15;
    /// <summary>
    /// Set only after the begin-streaming messages succeed. Teardown sends the end messages only
    /// when this is set.
    /// </summary>
    private bool _streaming;
    private bool _disposed;

    // بافرِ BGRA که برای ساختِ BitmapSource دوباره به کار میرود.
    private byte[]? _bgra;

    // Dispose comes from the UI thread while the receive loop may be decoding.
    private readonly object _gate = new();

    public BitmapSource? Decode(ReadOnlyMemory<byte> data, bool isKeyframe, int width, int height)
    {
        // Holding the lock for the whole decode keeps Dispose from releasing COM objects while a
        // frame is in flight.
        lock (_gate) return DecodeCore(data, width, height);
    }

    private BitmapSource? DecodeCore(ReadOnlyMemory<byte> data, int width, int height)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(H264VideoDecoder));
        if (data.IsEmpty) return null;
        EnsureConfigured(width, height);
        var sample = BuildInputSample(data);
        try
        {
            // If the transform refuses input, it still holds pending output. One frame is drained
            // first, then the same sample is fed again.
            int hr = _mft!.ProcessInput(0, sample, 0);
            if (hr == MfConst.MF_E_NOTACCEPTING)
            {
                var halfWay = DrainFrame();
                MfUtil.Check(_mft.ProcessInput(0, sample, 0), "ProcessInput(dec-retry)");
                // A frame drained before the retry is returned. Output for the newly fed sample
                // stays queued in the transform until a later call drains it.
                if (halfWay != null) return halfWay;
            }
            else MfUtil.Check(hr, "ProcessInput(dec)");
        }
        finally { MfUtil.Release(sample); }
        return DrainFrame();
    }

    // ========================================================================
    private void EnsureConfigured(int width, int height)
    {
        if (width <= 0 || height <= 0) return;
        // Any size change rebuilds the transform from scratch, so timestamps restart at zero.
        // Non-positive sizes leave the current configuration untouched.
        bool resChanged = width != _width || height != _height;
        if (_mft != null && resChanged)
        {
            _width = width; _height = height;
            TearDownMft();
            BuildMft();
            return;
        }
        if (_mft == null) { _width = width; _height = height; BuildMft(); }
    }

    // ========================================================================
    private void BuildMft()
    {
        // Startup runs once per build and is paired with the Shutdown call in TearDownMft.
        MfPlatform.Startup();
        _frameDuration = 10_000_000 / Math.Max(1, _fps);

        var mftType = Type.GetTypeFromCLSID(MfGuid.CLSID_CMSH264DecoderMFT, throwOnError: false)
            ?? throw new NotSupportedException(@"رمزگشای H.264 مایکروسافت روی این ویندوز نیست.");
        var obj = Activator.CreateInstance(mftType);
        _mft = obj as IMFTransform
            ?? throw new NotSupportedException("شیء رمزگشا IMFTransform را پیاده نکرد.");

        // حالتِ تأخیرِ پایین: MF_LOW_LATENCY.
        if (_mft.GetAttributes(out var attrs) >= 0 && attrs is IMFAttributes attributes)
        {
            var lowLatencyKey = MfGuid.MF_LOW_LATENCY; attributes.SetUINT32(ref lowLatencyKey, 1);
            MfUtil.Release(attributes);
        }

        // The input type must be set before the output can be negotiated. The two streaming
        // messages are sent only after both types are fixed.
        SetInputType();
        NegotiateOutput();

        MfUtil.Check(_mft.ProcessMessage(MfConst.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, IntPtr.Zero),
            "BEGIN_STREAMING(dec)");
        MfUtil.Check(_mft.ProcessMessage(MfConst.MFT_MESSAGE_NOTIFY_START_OF_STREAM, IntPtr.Zero),
            "START_OF_STREAM(dec)");
        _streaming = true;
        _timeStamp = 0;
    }

    private void SetInputType()
    {
        MfUtil.Check(MfApi.MFCreateMediaType(out var inType), "MFCreateMediaType(dec-in)");
        try
        {
            var majorKey = MfGuid.MF_MT_MAJOR_TYPE;
            var majorVal = MfGuid.MFMediaType_Video;
            var subKey = MfGuid.MF_MT_SUBTYPE;
            var subVal = MfGuid.MFVideoFormat_H264;
            inType.SetGUID(ref majorKey, ref majorVal);
            inType.SetGUID(ref subKey, ref subVal);
            var sizeKey = MfGuid.MF_MT_FRAME_SIZE;
            // The frame size is packed into one 64-bit value. NegotiateOutput reads the width from
            // the high 32 bits and the height from the low 32 bits.
            inType.SetUINT64(ref sizeKey, MfUtil.Pack2UInt32(_width, _height));
            var rateKey = MfGuid.MF_MT_FRAME_RATE;
            inType.SetUINT64(ref rateKey, MfUtil.Pack2UInt32(_fps, 1));
            var interlaceKey = MfGuid.MF_MT_INTERLACE_MODE;
            inType.SetUINT32(ref interlaceKey, MfConst.MFVideoInterlace_Progressive);
            MfUtil.Check(_mft!.SetInputType(0, inType, 0), "SetInputType(dec)");
        }
        finally { MfUtil.Release(inType); }
    }

    // ========================================================================
    /// <summary>
    /// نخستین خروجیِ NV12 را از میان گونههایی که خودِ MFT پیشنهاد میدهد
    /// برمیگزیند؛ آنگاه ابعادِ قاب و استِرایدش را میخوانَد.
    /// </summary>
    private void NegotiateOutput()
    {
        int idx = 0;
        bool ok = false;
        while (true)
        {
            // Enumeration continues until MF_E_NO_MORE_TYPES. Each candidate is released in the
            // finally block, including the one passed to SetOutputType.
            int hr = _mft!.GetOutputAvailableType(0, idx, out var avail);
            if (hr == MfConst.MF_E_NO_MORE_TYPES) break;
            MfUtil.Check(hr, "GetOutputAvailableType(dec)");
            try
            {
                var subKey = MfGuid.MF_MT_SUBTYPE;
                if (avail.GetGUID(ref subKey, out var sub) >= 0
                    && sub == MfGuid.MFVideoFormat_NV12)
                {
                    MfUtil.Check(_mft.SetOutputType(0, avail, 0), "SetOutputType(dec)");
                    ok = true;
                    break;
                }
            }
            finally { MfUtil.Release(avail); }
            idx++;
        }
        if (!ok) throw new NotSupportedException(@"رمزگشا خروجیِ NV12 نداد.");

        MfUtil.Check(_mft.GetOutputCurrentType(0, out var cur), "GetOutputCurrentType(dec)");
        try
        {
            var sizeKey = MfGuid.MF_MT_FRAME_SIZE;
            // Without a reported size, the logical size is used as the plane size.
            if (cur.GetUINT64(ref sizeKey, out var sz) >= 0)
            {
                _decW = (int)(sz >>> 32);
                _decH = (int)(sz & 0xFFFFFFFFL);
            }
            else { _decW = _width; _decH = _height; }
            var strideKey = MfGuid.MF_MT_DEFAULT_STRIDE;
            // The default stride can be negative for bottom-up layouts, so only its magnitude is
            // kept. A zero or missing stride falls back to the decoded width.
            _outStride = cur.GetUINT32(ref strideKey, out int st) >= 0 && st != 0
                ? Math.Abs(st) : _decW;
        }
        finally { MfUtil.Release(cur); }

        MfUtil.Check(_mft.GetOutputStreamInfo(0, out var si), "GetOutputStreamInfo(dec)");
        _mftProvidesSamples = (si.dwFlags & (MfConst.MFT_OUTPUT_STREAM_PROVIDES_SAMPLES
                                             | MfConst.MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES)) != 0;

        // Any earlier caller-owned sample is released first, because renegotiation after a stream
        // change can alter the required size.
        TearDownOutputSample();
        if (!_mftProvidesSamples)
        {
            // The buffer size is whichever is larger: the transform's reported size or one full
            // NV12 frame. For stride 1920 and height 1088 the frame is 1920 × 1088 × 3 / 2 =
            // 3,133,440 bytes.
            _outBufferSize = Math.Max(si.cbSize, _outStride * _decH * 3 / 2);
            MfUtil.Check(MfApi.MFCreateSample(out _outSample!), "MFCreateSample(dec-out)");
            MfUtil.Check(MfApi.MFCreateMemoryBuffer(_outBufferSize, out _outBuffer!), "MFCreateMemoryBuffer(dec-out)");
            MfUtil.Check(_outSample!.AddBuffer(_outBuffer!), "AddBuffer(dec-out)");
            // ارجاعِ IUnknown برای ProcessOutput (در TearDownOutputSample آزاد میشود).
            _outSampleUnk = System.Runtime.InteropServices.Marshal.GetComInterfaceForObject(
                _outSample!, typeof(IMFSample));
        }
    }

    // ========================================================================
    private BitmapSource? DrainFrame()
    {
        // The loop allows up to four ProcessOutput attempts, so repeated format changes cannot
        // loop forever. If they are all used up, null is returned.
        for (int guard = 0; guard < 4; guard++)
        {
            var outBufs = new MFT_OUTPUT_DATA_BUFFER[1];
            outBufs[0].dwStreamID = 0;
            if (!_mftProvidesSamples)
            {
                // Attributes left from the previous frame are cleared and the buffer length is
                // reset, so the reused sample carries only the new output.
                _outSample!.DeleteAllItems();
                _outBuffer!.SetCurrentLength(0);
                outBufs[0].pSample = _outSampleUnk;
            }
            else outBufs[0].pSample = IntPtr.Zero;

            int hr = _mft!.ProcessOutput(0, 1, outBufs, out _);
            if (hr == MfConst.MF_E_TRANSFORM_NEED_MORE_INPUT)
            {
                if (_mftProvidesSamples) ReleaseProvidedSample(ref outBufs[0]);
                return null;
            }
            if (hr == MfConst.MF_E_TRANSFORM_STREAM_CHANGE)
            {
                if (_mftProvidesSamples) ReleaseProvidedSample(ref outBufs[0]);
                // After a format change the output type is renegotiated, and the next attempt
                // reads the frame with the new dimensions and stride.
                NegotiateOutput();
                continue;
            }
            MfUtil.Check(hr, "ProcessOutput(dec)");

            // A transform-provided sample arrives as a raw pointer and is wrapped in a runtime
            // callable wrapper. The finally block releases both the wrapper and the raw reference.
            var outSample = _mftProvidesSamples
                ? (IMFSample)System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(outBufs[0].pSample)
                : _outSample!;
            try { return ConvertNv12ToBitmap(outSample); }
            finally
            {
                if (_mftProvidesSamples)
                {
                    MfUtil.Release(outSample);
                    ReleaseProvidedSample(ref outBufs[0]);
                }
            }
        }
        return null;
    }

    private void ReleaseProvidedSample(ref MFT_OUTPUT_DATA_BUFFER buf)
    {
        // Each pointer is zeroed after release, so a second call on the same struct does nothing.
        if (buf.pSample != IntPtr.Zero) { System.Runtime.InteropServices.Marshal.Release(buf.pSample); buf.pSample = IntPtr.Zero; }
        if (buf.pEvents != IntPtr.Zero) { System.Runtime.InteropServices.Marshal.Release(buf.pEvents); buf.pEvents = IntPtr.Zero; }
    }

    // ========================================================================
    private unsafe IMFSample BuildInputSample(ReadOnlyMemory<byte> data)
    {
        int len = data.Length;
        MfUtil.Check(MfApi.MFCreateSample(out var sample), "MFCreateSample(dec-in)");
        MfUtil.Check(MfApi.MFCreateMemoryBuffer(len, out var buf), "MFCreateMemoryBuffer(dec-in)");
        MfUtil.Check(buf.Lock(out var p, out _, out _), "Lock(dec-in)");
        // The encoded bytes are copied into a new Media Foundation memory buffer. The managed
        // memory is not referenced after this call returns.
        try { data.Span.CopyTo(new Span<byte>((void*)p, len)); }
        finally { buf.Unlock(); }
        MfUtil.Check(buf.SetCurrentLength(len), "SetCurrentLength(dec-in)");
        MfUtil.Check(sample.AddBuffer(buf), "AddBuffer(dec-in)");
        MfUtil.Check(sample.SetSampleTime(_timeStamp), "SetSampleTime(dec)");
        MfUtil.Check(sample.SetSampleDuration(_frameDuration), "SetSampleDuration(dec)");
        // Each input advances the timestamp by one frame duration: 0, 666,666, 1,333,332 and so
        // on.
        _timeStamp += _frameDuration;
        // The local buffer reference is dropped once it is attached; the sample keeps its own
        // reference.
        MfUtil.Release(buf);
        return sample;
    }

    private unsafe BitmapSource ConvertNv12ToBitmap(IMFSample sample)
    {
        // ConvertToContiguousBuffer yields a single buffer, so the Y plane and the UV plane can be
        // addressed from one pointer.
        MfUtil.Check(sample.ConvertToContiguousBuffer(out var buf), "ConvertToContiguousBuffer(dec)");
        try
        {
            MfUtil.Check(buf.Lock(out var p, out _, out int curLen), "Lock(dec-out)");
            try
            {
                // The logical size is used only when it fits inside the decoded frame. Example:
                // logical 1920×1080 inside decoded 1920×1088 gives output 1920×1080, which needs
                // 8,294,400 BGRA bytes.
                int w = _width > 0 && _width <= _decW ? _width : _decW;
                int h = _height > 0 && _height <= _decH ? _height : _decH;
                int need = w * h * 4;
                // The BGRA array is reallocated only when the output size changes.
                if (_bgra == null || _bgra.Length != need) _bgra = new byte[need];

                // _decH is passed as the plane height so the UV plane offset accounts for the
                // padded rows.
                Nv12ToBgra(p, _outStride, _decH, w, h, _bgra);

                var bmp = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
                    null, _bgra, w * 4);
                // Freezing makes the bitmap usable from threads other than the one decoding.
                bmp.Freeze();
                return bmp;
            }
            finally { buf.Unlock(); }
        }
        finally { MfUtil.Release(buf); }
    }

    /// <summary>تبدیل NV12 (Y[planeHeight×stride] + UV[planeHeight/2×stride]) به BGRA با ضرایبِ BT.601، ردیفها به موازات.</summary>
    private static void Nv12ToBgra(IntPtr srcPtr, int stride, int planeHeight, int width, int height, byte[] dst)
    {
        long yBase = srcPtr;
        // The UV plane begins right after the full Y plane. With stride 1920 and plane height 1088
        // that is 2,088,960 bytes in.
        long uvBase = srcPtr + (long)stride * planeHeight;

        // The destination array is pinned so parallel rows can write through raw addresses.
        // Parallel.For returns only after every row is done, so freeing the handle afterwards is
        // ordered correctly.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(dst, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            long dBase = handle.AddrOfPinnedObject();
            System.Threading.Tasks.Parallel.For(0, height, y =>
                ConvertRow(yBase, uvBase, dBase, stride, width, y));
        }
        finally { handle.Free(); }
    }

    /// <summary>یک ردیفِ تصویر: Y برای هر پیکسل، UV برای هر دو ستون و هر دو ردیف. BGRA.</summary>
    private static unsafe void ConvertRow(long yBase, long uvBase, long dBase,
        int stride, int width, int y)
    {
        byte* yRow = (byte*)(yBase + (long)y * stride);
        // Two image rows share one UV row: rows 6 and 7 both read UV row 3.
        byte* uvRow = (byte*)(uvBase + (long)(y >> 1) * stride);
        // The destination is tightly packed at width × 4 bytes per row, so each parallel row
        // writes its own separate range.
        byte* d = (byte*)(dBase + (long)y * width * 4);
        for (int x = 0; x < width; x++)
        {
            int Y = yRow[x];
            // Even-aligned column pair: x = 5 gives 4, so U is read at byte 4 and V at byte 5 of
            // the interleaved row.
            int colPair = (x >> 1) << 1;
            int U = uvRow[colPair];
            int V = uvRow[colPair + 1];
            int c = Y - 16, dU = U - 128, eV = V - 128;
            // The integer BT.601 coefficients are scaled by 256, and 128 is added for rounding. Y
            // = 16 with neutral chroma gives 128 >> 8 = 0 (black). Y = 235 gives (65,262 + 128) >>
            // 8 = 255 (white).
            int r = (298 * c + 409 * eV + 128) >> 8;
            int g = (298 * c - 100 * dU - 208 * eV + 128) >> 8;
            int b = (298 * c + 516 * dU + 128) >> 8;
            int px = x * 4;
            d[px] = ClampByte(b);
            d[px + 1] = ClampByte(g);
            d[px + 2] = ClampByte(r);
            d[px + 3] = 255;
        }
    }

    private static byte ClampByte(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);

    // ========================================================================
    private void TearDownOutputSample()
    {
        if (_outSampleUnk != IntPtr.Zero) { System.Runtime.InteropServices.Marshal.Release(_outSampleUnk); _outSampleUnk = IntPtr.Zero; }
        MfUtil.Release(_outBuffer); _outBuffer = null;
        MfUtil.Release(_outSample); _outSample = null;
    }

    private void TearDownMft()
    {
        try
        {
            // The end-of-stream, drain and end-streaming messages go out in this order. Errors are
            // swallowed so that release always proceeds.
            if (_mft != null && _streaming)
            {
                _mft.ProcessMessage(MfConst.MFT_MESSAGE_NOTIFY_END_OF_STREAM, IntPtr.Zero);
                _mft.ProcessMessage(MfConst.MFT_MESSAGE_COMMAND_DRAIN, IntPtr.Zero);
                _mft.ProcessMessage(MfConst.MFT_MESSAGE_NOTIFY_END_STREAMING, IntPtr.Zero);
            }
        }
        catch { /* خاموشی */ }
        // The caller-owned output sample is released before the transform it was sized for.
        TearDownOutputSample();
        MfUtil.Release(_mft); _mft = null;
        _streaming = false;
        // Media Foundation stays up for the whole process; MfPlatform.Shutdown leaves it running.
        MfPlatform.Shutdown();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // A second Dispose returns at once. Any later Decode call throws
            // ObjectDisposedException.
            if (_disposed) return;
            _disposed = true;
            TearDownMft();
        }
    }
}
