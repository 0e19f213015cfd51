/*
 * Turns GDI+ bitmaps into H.264 frames by driving the Windows Media Foundation H.264 encoder MFT
 * directly over COM. Each Encode call takes the lock, trims the size to even values and lets
 * EnsureConfigured build the MFT or rebuild it on resize or on a large bitrate or fps change. It
 * then handles any pending keyframe request, converts the pixels to an NV12 sample, feeds it in
 * and drains at most one output sample. That output becomes an EncodedFrame that carries the IDR
 * flag, with SPS/PPS put in front when the encoder left them out. BuildMft and TearDownMft always
 * run as a pair and own every COM object held in the fields.
 */
using System.Runtime.InteropServices;
using RemoteDesk.Client.Session.Capture.MediaFoundation;
using RemoteDesk.Shared.Session;

namespace RemoteDesk.Client.Session.Capture;

/// <summary>
/// رمزگذار ویدیوی H.264 برای میزبان.
///
/// کنترل مستقیمِ Media Foundation از راهِ COM: ساختِ MFT، تنظیم ورودی/خروجی، تغذیهٔ فریم‌های NV12
/// و استخراجِ واحدهای NAL با فلگِ keyframe (هر فریم یک پیام مستقل، نه جریان بافری).
/// </summary>
public sealed class H264VideoEncoder : IVideoEncoder
{
    /// <summary>
    /// Serializes Encode and Dispose so that teardown cannot run while a frame is inside the MFT.
    /// </summary>
    private readonly object _gate = new();
    private int _width, _height;
    private int _quality = 60;
    private int _fps = 15;
    private int _bitrate;
    /// <summary>
    /// The fps the current MFT was actually built with, clamped to 1..60; _fps is only the
    /// requested value and can differ from it until the next rebuild.
    /// </summary>
    private int _buildFps = 15;
    // بیت‌ریت و fps‌ای که آخرین ساختِ MFT با آن‌ها انجام شد.
    private int _appliedBitrate, _appliedFps;
    /// <summary>
    /// Tick of the last successful BuildMft; rebuilds caused by settings changes are kept at least
    /// RebuildThrottleMs apart.
    /// </summary>
    private long _lastRebuildTick;
    private const int RebuildThrottleMs = 700;
    /// <summary>
    /// Lower bound on how far the bitrate must move before a rebuild; for large bitrates a 10%
    /// change is used instead.
    /// </summary>
    private const int MinBitrateDeltaAbs = 100_000;
    private IMFTransform? _mft;
    private ICodecAPI? _codecApi;
    /// <summary>
    /// Output sample and buffer owned by this class; they are used only when the MFT does not
    /// allocate its own output samples.
    /// </summary>
    private IMFSample? _outSample;
    private IMFMediaBuffer? _outBuffer;
    /// <summary>
    /// Raw IUnknown pointer to _outSample, placed in MFT_OUTPUT_DATA_BUFFER.pSample and released in
    /// TearDownMft.
    /// </summary>
    private nint _outSampleUnk = nint.Zero;
    private bool _mftProvidesSamples;
    private int _outBufferSize;
    /// <summary>
    /// SPS/PPS taken from the output media type, or null if the encoder does not expose them; it is
    /// cleared on every teardown.
    /// </summary>
    private byte[]? _sequenceHeader;
    /// <summary>
    /// Presentation time of the next input sample in 100-ns units; it restarts at 0 with every new
    /// MFT.
    /// </summary>
    private long _timeStamp;
    private long _frameDuration;
    /// <summary>
    /// True between the start messages in BuildMft and TearDownMft; it decides whether
    /// end-of-stream messages are sent.
    /// </summary>
    private bool _streaming;
    /// <summary>
    /// Set by ForceKeyframe and consumed by the next EncodeCore call; requests that arrive in the
    /// meantime merge into one.
    /// </summary>
    private bool _pendingKeyframe;

    // مسیرِ کلیدفریم (CODECAPI یا بازسازیِ MFT) فقط یک بار لاگ می‌شود.
    private bool _loggedForcePath;

    // ضد-طوفانِ کلید فریم: حداقل فاصلهٔ میانِ دو کلیدفریمِ اجباری.
    private long _lastKeyframeTick;
    /// <summary>
    /// Also pushed forward by every IDR the encoder delivers, so periodic GOP keyframes count
    /// toward this interval.
    /// </summary>
    private const int MinKeyframeIntervalMs = 1000;

    private bool _disposed;

    /// <summary>
    /// Counts only the first four raw outputs over the object's lifetime; it is not reset when the
    /// MFT is rebuilt.
    /// </summary>
    private int _diagFrames; // [DIAG] شمارندهٔ تشخیصی انکودر

    // [تشخیص] زمانِ خالصِ هر بخش در هر فریمِ ارسالی (تبدیلِ BGRA→NV12 در برابر انکودر).
    private double _msConvert, _msEncode;
    private int _timedFrames;
    /// <summary>
    /// Start of the current 5-second window over which the conversion and encode times are
    /// averaged.
    /// </summary>
    private long _timingTick = Environment.TickCount64;

    public int TargetFps
    {
        get => _fps;
        set
        {
            // Example: 120 becomes 60, which makes _frameDuration 10,000,000 / 60 = 166,666 ticks.
            // The MFT itself takes a new rate only through EnsureConfigured's fps-change rule.
            int v = Math.Clamp(value, 1, 60);
            if (v == _fps) return;
            _fps = v;
            // مدتِ فریم در زمان\u200cبندیِ ورودی را بی\u200cدرنگ هماهنگ می\u200cکند تا روند بر نرخِ نو بنشیند
            _frameDuration = 10_000_000L / _fps;
        }
    }

    public EncodedFrame Encode(System.Drawing.Bitmap frame, int quality)
    {
        lock (_gate)
        {
            // A disposed encoder, or a call that produced no output yet, returns an empty non-key
            // frame at the last known size.
            if (_disposed) return EmptyFrame();
            return EncodeCore(frame, quality) ?? EmptyFrame();
        }
    }

    public FrameCodec Codec => FrameCodec.H264;

    public Action<string>? Log { get; set; }

    public void ForceKeyframe()
    {
        // Only records the request; the encoder acts on it during the next Encode call.
        _pendingKeyframe = true;
    }

    /// <summary>
    /// Zero-length payload with the keyframe flag cleared.
    /// </summary>
    private EncodedFrame EmptyFrame() => new(SessionMessageType.H264Frame, _width, _height, false, Array.Empty<byte>());

    /// <summary>
    /// یک فریمِ BGRA را به NV12 تبدیل، به انکودر می\u200cدهد و یک خروجیِ آماده را برمی\u200cگرداند.
    /// بازگشتِ <c>null</c> = هنوز خروجی\u200cای آماده نیست.
    /// </summary>
    private EncodedFrame? EncodeCore(System.Drawing.Bitmap frame, int quality)
    {
        // Reached only under _gate, because Encode checks _disposed first.
        if (_disposed) throw new ObjectDisposedException(nameof(H264VideoEncoder));
        ArgumentNullException.ThrowIfNull(frame);

        // انکودر ابعادِ زوج می\u200cخواهد
        int width = frame.Width & ~1, height = frame.Height & ~1;
        // The &~1 above drops an odd last column or row, for example 1921x1081 becomes 1920x1080.
        // A 1-pixel-wide bitmap becomes 0 wide and yields no frame.
        if (width <= 0 || height <= 0) return null;

        // Runs before the keyframe step, so a resize rebuild happens first and a forced keyframe
        // then applies to the new MFT.
        EnsureConfigured(width, height, quality);

        // کلیدفریم: اول ForceKeyFrame از راهِ CodecAPI؛ اگر پذیرفته نشد، بازسازیِ MFT.
        if (_pendingKeyframe)
        {
            // The flag is cleared even when the interval check fails, so a request that comes too
            // soon is dropped, not deferred. Example: last keyframe at tick 4500 and a request at
            // 5000 gives 500 < 1000, so it is ignored.
            _pendingKeyframe = false;
            long now = Environment.TickCount64;
            if (now - _lastKeyframeTick >= MinKeyframeIntervalMs)
            {
                // If CodecAPI refuses, the whole MFT is rebuilt instead, which restarts timestamps
                // and re-reads the sequence header.
                bool forced = TryForceKeyframe();
                if (!_loggedForcePath)
                {
                    Log?.Invoke($"[ENC] مسیرِ کی\u200cفریم: {(forced ? "CODECAPI ForceKeyFrame" : "بازسازیِ MFT (E_NOTIMPL)")}");
                    _loggedForcePath = true;
                }
                if (!forced) RebuildForKeyframe();
                _lastKeyframeTick = now;
            }
        }

        var rect = new System.Drawing.Rectangle(0, 0, width, height);
        long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        // Format32bppRgb locks 4 bytes per pixel in B, G, R, unused order, which is the layout
        // WriteNv12 reads. Only the trimmed even rectangle is locked.
        var data = frame.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        IMFSample input;
        // The bitmap stays locked only while the pixels are copied into the MF buffer; the sample
        // owns its own copy afterwards.
        try { input = BuildNv12InputSample(data.Scan0, data.Stride); }
        finally { frame.UnlockBits(data); }
        long t1 = System.Diagnostics.Stopwatch.GetTimestamp();

        try
        {
            // Guards against the MFT having been torn down between configuration and input.
            var mft = _mft ?? throw new InvalidOperationException("انکودر در حینِ استفاده آزاد شده (رقابتِ Dispose با SendLoop).");
            int hr = mft.ProcessInput(0, input, 0);
            // وقتی انکودر ورودی نمی\u200cپذیرد، پیش از تلاشِ دوباره خروجی تخلیه می\u200cشود.
            if (hr == MfConst.MF_E_NOTACCEPTING)
            {
                EncodedFrame? drained = null;
                // Up to 8 retries. Only the first successful drain is kept, because ??= skips
                // DrainOneOutput once a frame is held, so later retries only resubmit the input.
                for (int i = 0; i < 8 && hr == MfConst.MF_E_NOTACCEPTING; i++)
                {
                    drained ??= DrainOneOutput();
                    hr = mft.ProcessInput(0, input, 0);
                }
                // If the encoder still refuses after 8 attempts, the error goes through
                // MfUtil.Check with a retry-specific label.
                MfUtil.Check(hr, "ProcessInput(retry)");
                // An output drained while making room is returned at once; timing is not recorded
                // for this call and no second drain is attempted.
                if (drained != null) return drained;
            }
            else MfUtil.Check(hr, "ProcessInput");
        }
        finally
        {
            // The caller's reference to the input sample is always released, whether or not
            // ProcessInput accepted it.
            MfUtil.Release(input);
        }
        long t2 = System.Diagnostics.Stopwatch.GetTimestamp();

        // Converts Stopwatch ticks to milliseconds for the per-frame averages.
        double ms = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        _msConvert += (t1 - t0) * ms;
        _msEncode += (t2 - t1) * ms;
        _timedFrames++;
        // Example: 75 frames within 5 seconds are logged as total time / 75 for each stage, and
        // then the window resets.
        if (Environment.TickCount64 - _timingTick >= 5000)
        {
            Log?.Invoke($"[ENC] ⏱ به\u200cازای هر فریم: تبدیلِ NV12={_msConvert / _timedFrames:F1}ms، " +
                        $"انکود={_msEncode / _timedFrames:F1}ms  ({_timedFrames} فریم)");
            _msConvert = _msEncode = 0;
            _timedFrames = 0;
            _timingTick = Environment.TickCount64;
        }

        // At most one output is taken per call, so anything else the encoder has queued comes out
        // on later calls.
        return DrainOneOutput();
    }

    // ----------------------------------------------------------------------------------------
    // بخش MFT
    // ----------------------------------------------------------------------------------------

    /// <summary>
    /// ابعاد، بیت\u200cریت و fps را اعمال می\u200cکند. تغییرِ ابعاد، یا تغییرِ بزرگِ بیت\u200cریت/fps
    /// (با فاصلهٔ دست\u200cکم RebuildThrottleMs)، MFT را از نو می\u200cسازد.
    /// </summary>
    private void EnsureConfigured(int width, int height, int quality)
    {
        // Both the stored quality and the derived bitrate use the same 10..95 range that
        // QualityToBitrate applies.
        quality = Math.Clamp(quality, 10, 95);

        bool resize = (width != _width) || (height != _height);
        _quality = quality;
        _bitrate = QualityToBitrate(quality);
        // Recomputed on every call, so a TargetFps change affects timestamps at once even when no
        // rebuild follows.
        _frameDuration = 10_000_000L / _fps;

        // A resize always rebuilds straight away, with no throttle, because the input and output
        // frame sizes are fixed in the media types.
        if (_mft != null && resize)
        {
            _width = width;
            _height = height;
            TearDownMft();
            BuildMft();
            return;
        }

        if (_mft == null)
        {
            _width = width;
            _height = height;
            BuildMft();
            return;
        }

        // تغییرهای کوچکِ بیت\u200cریت/fps نادیده گرفته می\u200cشوند تا هر بار MFT از نو ساخته نشود.
        bool bigBitrate = Math.Abs(_bitrate - _appliedBitrate) >= Math.Max(MinBitrateDeltaAbs, _appliedBitrate / 10);
        // Example: applied 2,000,000 bps gives a threshold of max(100,000, 200,000) = 200,000, so
        // a new 2,150,000 is ignored and 2,250,000 triggers a rebuild. Fps must differ by at least
        // 3.
        bool bigFps = Math.Abs(_fps - _appliedFps) >= 3;
        if (!bigBitrate && !bigFps) return;
        // A change that is big enough but comes within 700 ms of the last build is skipped this
        // call; it is seen again on later calls because _bitrate is recomputed each time.
        if (Environment.TickCount64 - _lastRebuildTick < RebuildThrottleMs) return;

        // If the rollback build also throws, the exception escapes Encode. After a successful
        // rollback, the next call recomputes _bitrate from quality and the requested fps is put
        // back, so the new setting is tried again after the throttle.
        int prevBitrate = _appliedBitrate, prevFps = _appliedFps, wantFps = _fps;
        // The old MFT is fully released first, so a failed build leaves no encoder in place and
        // the rollback has to build one.
        TearDownMft();
        try { BuildMft(); }
        catch (Exception ex)
        {
            Log?.Invoke($"[ENC] ⚠ بازسازی با fps={_buildFps}، بیت\u200cریت={_bitrate / 1000}kbps ناموفق بود ({ex.Message}) — برگشت به تنظیماتِ قبلی.");
            TearDownMft();
            // The fields are reset to the values the last working MFT used, so BuildMft,
            // SetOutputType and ApplyCodecApiSettings read them again.
            _fps = prevFps;
            _bitrate = prevBitrate;
            _frameDuration = 10_000_000L / Math.Max(1, _fps);
            BuildMft();
            _fps = wantFps;
            return;
        }
        // Reached only after a successful rebuild, which BuildMft also marks as the new applied
        // bitrate and fps.
        Log?.Invoke($"[ENC] 🔁 بازسازیِ انکودر برای اعمالِ تنظیمات: " +
                    $"بیت\u200cریت {prevBitrate / 1000}→{_bitrate / 1000} kbps، fps {prevFps}→{_fps} " +
                    $"(کیفیت={quality}) — SPS/PPS و IDRِ تازه ارسال می\u200cشود.");
    }

    /// <summary>
    /// بردنِ کیفیت به بیت\u200cریتِ H.264: نگاشتِ مربعی از ۱۵۰ kbps (q=۱۰) تا ۸ Mbps (q=۹۵).
    /// </summary>
    private static int QualityToBitrate(int q)
    {
        // Example: q=10 gives 150,000 bps, q=95 gives 8,000,000 bps, and the default q=60 gives
        // p=50/85, p² about 0.346, so about 2,866,000 bps.
        q = Math.Clamp(q, 10, 95);
        double p = (q - 10) / (95.0 - 10);  // ۰..۱ خطی
        double curve = p * p;               // مربعی: کوچک↔بسیار هموار، بزرگ↔تند
        return (int)(150_000 + curve * 7_850_000);
    }

    private void BuildMft()
    {
        // Each BuildMft calls MfPlatform.Startup and the matching TearDownMft calls
        // MfPlatform.Shutdown.
        MfPlatform.Startup();
        _buildFps = Math.Clamp(_fps, 1, 60);

        // throwOnError is false, so a missing class registration shows up as null and becomes
        // NotSupportedException.
        var type = Type.GetTypeFromCLSID(MfGuid.CLSID_CMSH264EncoderMFT, throwOnError: false)
                   ?? throw new NotSupportedException("انکودر H.264 مایکروسافت روی این ویندوز نیست.");
        object instance = Activator.CreateInstance(type)!;
        _mft = instance as IMFTransform ?? throw new NotSupportedException("شیء انکودر IMFTransform را پیاده نکرد.");

        // Low-latency mode is asked for on the transform attributes when the MFT exposes them; if
        // it does not, the step is skipped.
        if (_mft.GetAttributes(out var attrs) >= 0 && attrs != null)
        {
            var lowLatencyKey = MfGuid.MF_LOW_LATENCY;
            attrs.SetUINT32(ref lowLatencyKey, 1);
            MfUtil.Release(attrs);
        }

        // Same COM object as _mft seen through another interface; it is null when the encoder does
        // not implement ICodecAPI, and then all CodecAPI steps are skipped.
        _codecApi = _mft as ICodecAPI;
        ApplyCodecApiSettings(); // اعمال پیش از ست کردنِ نوع‌ها
        // For an H.264 encoder MFT the output type is set before the input type.
        SetOutputType();
        SetInputType();
        // The CodecAPI settings are sent again once both types are set; a rejection in either pass
        // only logs.
        ApplyCodecApiSettings();

        PrepareOutputSample();
        // Read after the types are set, since the sequence header lives on the current output
        // type.
        ExtractSequenceHeader();
        if (_sequenceHeader == null)
            Log?.Invoke("[ENC] SPS/PPS جدا نبود (احتمالاً inline داخلِ IDR می\u200cآید).");

        MfUtil.Check(_mft.ProcessMessage(MfConst.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, nint.Zero),
            "BEGIN_STREAMING");
        MfUtil.Check(_mft.ProcessMessage(MfConst.MFT_MESSAGE_NOTIFY_START_OF_STREAM, nint.Zero),
            "START_OF_STREAM");
        // The stream counters restart here, so every rebuilt encoder begins at timestamp 0.
        _streaming = true;
        _timeStamp = 0;
        // These recorded values are what EnsureConfigured measures change against.
        _appliedBitrate = _bitrate;
        _appliedFps = _buildFps;
        _lastRebuildTick = Environment.TickCount64;
    }

    private void SetOutputType()
    {
        MfUtil.Check(MfApi.MFCreateMediaType(out var type), "MFCreateMediaType(out)");
        try
        {
            var majorKey = MfGuid.MF_MT_MAJOR_TYPE; var majorVal = MfGuid.MFMediaType_Video;
            var subKey = MfGuid.MF_MT_SUBTYPE; var subVal = MfGuid.MFVideoFormat_H264;
            type.SetGUID(ref majorKey, ref majorVal);
            type.SetGUID(ref subKey, ref subVal);
            // The bitrate is given here as well as through CodecAPI, because encoders that lack
            // ICodecAPI still read it from the media type.
            var bitrateKey = MfGuid.MF_MT_AVG_BITRATE; type.SetUINT32(ref bitrateKey, _bitrate);

            var interlaceKey = MfGuid.MF_MT_INTERLACE_MODE; type.SetUINT32(ref interlaceKey, MfConst.MFVideoInterlace_Progressive); // پویشِ پیشرونده
            var sizeKey = MfGuid.MF_MT_FRAME_SIZE; type.SetUINT64(ref sizeKey, MfUtil.Pack2UInt32(_width, _height));
            var rateKey = MfGuid.MF_MT_FRAME_RATE; type.SetUINT64(ref rateKey, MfUtil.Pack2UInt32(_buildFps, 1));
            var aspectKey = MfGuid.MF_MT_PIXEL_ASPECT_RATIO; type.SetUINT64(ref aspectKey, MfUtil.Pack2UInt32(1, 1));

            // The type is accepted once with the basic fields and then set again below with the
            // profile and keyframe spacing added.
            MfUtil.Check(_mft!.SetOutputType(0, type, 0), "SetOutputType");

            var profileKey = MfGuid.MF_MT_MPEG2_PROFILE; type.SetUINT32(ref profileKey, MfConst.eAVEncH264VProfile_Base);

            // بیشترین فاصلهٔ کلیدفریم: ۶۰ ثانیه، در بازهٔ ۶۰ تا ۱۸۰۰ فریم.
            int maxKeyFrameSpacing = Math.Clamp(_buildFps * 60, 60, 1800);
            // Example: 15 fps gives 900 frames, 60 fps gives 3600, which is clamped to 1800, and 1
            // fps gives 60.
            var spacingKey = MfGuid.MF_MT_MAX_KEYFRAME_SPACING; type.SetUINT32(ref spacingKey, maxKeyFrameSpacing);
            Log?.Invoke($"[ENC] فاصله\u200cی کی\u200cفریم روی {maxKeyFrameSpacing} فریم تنظیم شد (fps={_buildFps}).");
            MfUtil.Check(_mft!.SetOutputType(0, type, 0), "SetOutputType");
        }
        finally { MfUtil.Release(type); }
    }

    private void SetInputType()
    {
        MfUtil.Check(MfApi.MFCreateMediaType(out var type), "MFCreateMediaType(in)");
        try
        {
            var majorKey = MfGuid.MF_MT_MAJOR_TYPE; var majorVal = MfGuid.MFMediaType_Video;
            var subKey = MfGuid.MF_MT_SUBTYPE; var subVal = MfGuid.MFVideoFormat_NV12;
            type.SetGUID(ref majorKey, ref majorVal);
            type.SetGUID(ref subKey, ref subVal);
            var interlaceKey = MfGuid.MF_MT_INTERLACE_MODE; type.SetUINT32(ref interlaceKey, MfConst.MFVideoInterlace_Progressive);
            var sizeKey = MfGuid.MF_MT_FRAME_SIZE; type.SetUINT64(ref sizeKey, MfUtil.Pack2UInt32(_width, _height));
            var rateKey = MfGuid.MF_MT_FRAME_RATE; type.SetUINT64(ref rateKey, MfUtil.Pack2UInt32(_buildFps, 1));
            var aspectKey = MfGuid.MF_MT_PIXEL_ASPECT_RATIO; type.SetUINT64(ref aspectKey, MfUtil.Pack2UInt32(1, 1));
            // The stride equals the width because WriteNv12 packs the Y and UV rows with no
            // padding.
            var strideKey = MfGuid.MF_MT_DEFAULT_STRIDE; type.SetUINT32(ref strideKey, _width);

            MfUtil.Check(_mft!.SetInputType(0, type, 0), "SetInputType");
        }
        finally { MfUtil.Release(type); }
    }

    private void ApplyCodecApiSettings()
    {
        if (_codecApi == null) return;
        void Set(string name, Guid key, uint value)
        { if (!TrySetCodecUInt32(_codecApi, key, value)) Log?.Invoke($"[ENC] ⚠\uFE0F انکودر «{name}» را نپذیرفت — پیش\u200cفرضِ خودش اعمال می\u200cشود."); }
        // Constant bitrate, no B-frames and a GOP of fps × 10 frames, for example 150 frames at 15
        // fps.
        Set("RateControlMode", MfGuid.CODECAPI_AVEncCommonRateControlMode, MfConst.eAVEncCommonRateControlMode_CBR);
        Set("MeanBitRate", MfGuid.CODECAPI_AVEncCommonMeanBitRate, (uint)_bitrate);
        Set("BPictureCount", MfGuid.CODECAPI_AVEncMPVDefaultBPictureCount, 0);
        // GOP = ده ثانیه
        Set("GOPSize", MfGuid.CODECAPI_AVEncMPVGOPSize, (uint)(_buildFps * 10));
    }

    private void PrepareOutputSample()
    {
        MfUtil.Check(_mft!.GetOutputStreamInfo(0, out var info), "GetOutputStreamInfo");
        // Either flag means the MFT allocates output samples, so ProcessOutput gets a null pSample
        // and the returned one must be released.
        _mftProvidesSamples = (info.dwFlags & (MfConst.MFT_OUTPUT_STREAM_PROVIDES_SAMPLES
                                               | MfConst.MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES)) != 0;
        if (_mftProvidesSamples) return; // انکودر بعداً نمونه می\u200cدهد

        // Example: 1920x1080 gives 1920·1080·1.5 + 4096 = 3,114,496 bytes, unless the MFT reports
        // a larger cbSize.
        _outBufferSize = Math.Max(info.cbSize, _width * _height * 3 / 2 + 4096);
        MfUtil.Check(MfApi.MFCreateSample(out _outSample), "MFCreateSample(out)");
        MfUtil.Check(MfApi.MFCreateMemoryBuffer(_outBufferSize, out _outBuffer), "MFCreateMemoryBuffer(out)");
        MfUtil.Check(_outSample.AddBuffer(_outBuffer), "AddBuffer(out)");
        // COM interface pointer kept so it can be handed to ProcessOutput on every drain without
        // marshaling again.
        _outSampleUnk = Marshal.GetComInterfaceForObject(_outSample, typeof(IMFSample));
    }

    private void ExtractSequenceHeader()
    {
        // If the MFT has no current output type, the header stays null.
        if (_mft!.GetOutputCurrentType(0, out var type) < 0 || type == null) return;
        try
        {
            var headerKey = MfGuid.MF_MT_MPEG_SEQUENCE_HEADER;
            if (type.GetBlobSize(ref headerKey, out int size) >= 0 && size > 0)
            {
                var buf = new byte[size];
                int count = size;
                if (type.GetBlob(ref headerKey, buf, size, ref count) >= 0 && count > 0)
                {
                    // The blob is trimmed when the MFT wrote fewer bytes than it first reported.
                    _sequenceHeader = count == buf.Length ? buf : buf[..count];
                    Log?.Invoke($"[ENC] SPS/PPS blob: {_sequenceHeader.Length}B  {Hex(_sequenceHeader, 32)}");
                }
            }
        }
        finally { MfUtil.Release(type); }
    }

    private EncodedFrame? DrainOneOutput()
    {
        var buffers = new MFT_OUTPUT_DATA_BUFFER[1];
        buffers[0].dwStreamID = 0;
        if (!_mftProvidesSamples)
        {
            // The reused sample is cleared of attributes and length first, so flags such as
            // CleanPoint and the bytes of the previous frame do not carry into this one.
            _outSample!.DeleteAllItems();
            _outBuffer!.SetCurrentLength(0);
            buffers[0].pSample = _outSampleUnk;
        }
        else buffers[0].pSample = nint.Zero;

        int hr = (_mft ?? throw new InvalidOperationException("MFT در DrainOneOutput آزاد شده."))
            .ProcessOutput(0, 1, buffers, out _);
        // No output is ready yet; this is the usual result while the encoder is still buffering
        // input.
        if (hr == MfConst.MF_E_TRANSFORM_NEED_MORE_INPUT) return null;
        if (hr == MfConst.MF_E_TRANSFORM_STREAM_CHANGE)
        {
            // تغییرِ نوعِ خروجی: SPS/PPS دوباره خوانده می\u200cشود.
            ExtractSequenceHeader();
            if (_mftProvidesSamples)
                ReleaseProvidedSample(ref buffers[0]);
            return null;
        }
        MfUtil.Check(hr, "ProcessOutput");

        // A provided sample arrives as a raw pointer and is wrapped so it can be read; the raw
        // reference is released in the finally block.
        IMFSample sample = _mftProvidesSamples
            ? (IMFSample)Marshal.GetObjectForIUnknown(buffers[0].pSample)
            : _outSample!;

        try
        {
            bool isIdr = ReadCleanPoint(sample);
            // زمانِ آخرین IDRِ واقعاً تحویل\u200cشده، مبنای محدودیتِ ضد-طوفان است.
            if (isIdr) _lastKeyframeTick = Environment.TickCount64;
            byte[] nal = ReadSampleBytes(sample);
            if (_diagFrames < 4)
            {
                _diagFrames++;
                Log?.Invoke($"[ENC] raw#{_diagFrames} key={isIdr} len={nal.Length}  head={Hex(nal, 16)}");
            }

            // اگر انکودر IDR را بدونِ SPS/PPS برگرداند، SPS/PPSِ نوعِ خروجی پیش از آن گذاشته می\u200cشود.
            if (isIdr && _sequenceHeader != null && !StartsWithParameterSet(nal))
            {
                // Prepending keeps each IDR decodable by itself when sent as an independent
                // message.
                var merged = new byte[_sequenceHeader.Length + nal.Length];
                Buffer.BlockCopy(_sequenceHeader, 0, merged, 0, _sequenceHeader.Length);
                Buffer.BlockCopy(nal, 0, merged, _sequenceHeader.Length, nal.Length);
                nal = merged;
            }

            return new EncodedFrame(SessionMessageType.H264Frame, _width, _height, isIdr, nal);
        }
        finally
        {
            if (_mftProvidesSamples)
                ReleaseProvidedSample(ref buffers[0]);
        }
    }

    /// <summary>
    /// Releases both COM pointers the MFT may return and zeroes them, so a second call on the same
    /// struct does nothing.
    /// </summary>
    private void ReleaseProvidedSample(ref MFT_OUTPUT_DATA_BUFFER buffer)
    {
        if (buffer.pSample != nint.Zero)
        {
            Marshal.Release(buffer.pSample);
            buffer.pSample = nint.Zero;
        }
        if (buffer.pEvents != nint.Zero)
        {
            Marshal.Release(buffer.pEvents);
            buffer.pEvents = nint.Zero;
        }
    }

    private static bool ReadCleanPoint(IMFSample sample)
    {
        var key = MfGuid.MFSampleExtension_CleanPoint;
        // A missing CleanPoint attribute counts as a non-key frame.
        return sample.GetUINT32(ref key, out int value) >= 0 && value != 0;
    }

    /// <summary>یک IMFSample را پیوسته می\u200cکند و بایت\u200cهای واحد/واحدهای NAL را برمی\u200cگرداند.</summary>
    private static byte[] ReadSampleBytes(IMFSample sample)
    {
        // The sample may hold several buffers; they are merged into one so a single lock covers
        // all the bytes.
        MfUtil.Check(sample.ConvertToContiguousBuffer(out var buffer), "ConvertToContiguousBuffer");
        try
        {
            MfUtil.Check(buffer.Lock(out var ptr, out int maxLen, out int curLen), "Lock(out)");
            try
            {
                // Only the valid length is copied; an empty buffer gives an empty array.
                var data = new byte[curLen];
                if (curLen > 0) Marshal.Copy(ptr, data, 0, curLen);
                return data;
            }
            finally { buffer.Unlock(); }
        }
        finally { MfUtil.Release(buffer); }
    }

    /// <summary>آیا واحدِ داده با یک NAL از مجموعهٔ پارامتر (type==7) شروع می\u200cشود؟ (Annex B)</summary>
    private static bool StartsWithParameterSet(byte[] nal)
    {
        int headerLen;
        // Accepts a 4-byte or 3-byte Annex B start code; any other start returns false.
        if (nal.Length >= 4 && nal[0] == 0 && nal[1] == 0 && nal[2] == 0 && nal[3] == 1) headerLen = 4;
        else if (nal.Length >= 3 && nal[0] == 0 && nal[1] == 0 && nal[2] == 1) headerLen = 3;
        else return false;
        // The low 5 bits give the NAL type. Example: 00 00 00 01 67 gives 0x67 & 0x1F = 7, an SPS,
        // while 00 00 00 01 65 gives 5, an IDR slice.
        return headerLen < nal.Length && (nal[headerLen] & 0x1F) == 7;
    }

    private bool TryForceKeyframe()
    {
        if (_codecApi == null) return false;
        // E_NOTIMPL یعنی پذیرفته نشد؛ آنگاه مسیرِ بازسازیِ MFT به کار می\u200cرود.
        var key = MfGuid.CODECAPI_AVEncVideoForceKeyFrame;
        // The value is boxed as uint so it reaches the encoder as VT_UI4.
        object value = 1u;
        var hr = _codecApi.SetValue(ref key, ref value);
        return hr >= 0 && hr != MfConst.E_NOTIMPL;
    }

    /// <summary>
    /// بازسازیِ MFT برای گرفتنِ SPS/PPS تازه و یک IDR.
    /// </summary>
    private void RebuildForKeyframe()
    {
        // The new MFT starts a new stream, so timestamps restart and the sequence header is read
        // again.
        TearDownMft();
        BuildMft();
    }

    /// <summary>
    /// BGRA → NV12 با نمونه\u200cبرداریِ ساده در BT.601 limited range.
    /// </summary>
    private IMFSample BuildNv12InputSample(nint srcScan0, int srcStride)
    {
        int ySize = _width * _height;
        // The interleaved UV plane has half as many rows as Y, each with width bytes. Example:
        // 1920x1080 gives 2,073,600 + 1,036,800 = 3,110,400 bytes.
        int uvSize = _width * (_height / 2);
        int total = ySize + uvSize;

        MfUtil.Check(MfApi.MFCreateSample(out var sample), "MFCreateSample(in)");
        MfUtil.Check(MfApi.MFCreateMemoryBuffer(total, out var buffer), "MFCreateMemoryBuffer(in)");
        MfUtil.Check(buffer.Lock(out var dst, out _, out _), "Lock(in)");
        try { WriteNv12(srcScan0, srcStride, dst, _width, _height); }
        finally { buffer.Unlock(); }

        MfUtil.Check(buffer.SetCurrentLength(total), "SetCurrentLength(in)");
        MfUtil.Check(sample.AddBuffer(buffer), "AddBuffer(in)");
        // Timestamps advance by _frameDuration per frame in 100-ns units, for example 666,666 at
        // 15 fps, no matter how much wall-clock time passed.
        MfUtil.Check(sample.SetSampleTime(_timeStamp), "SetSampleTime");
        MfUtil.Check(sample.SetSampleDuration(_frameDuration), "SetSampleDuration");
        _timeStamp += _frameDuration;

        // The sample holds its own reference to the buffer, so the local one is released and the
        // caller releases the sample.
        MfUtil.Release(buffer);
        return sample;
    }

    private static unsafe void WriteNv12(nint srcPtr, int srcStride, nint dstPtr, int width, int height)
    {
        byte* src = (byte*)srcPtr;
        byte* dst = (byte*)dstPtr;
        byte* yPlane = dst;
        byte* uvPlane = dst + width * height;

        for (int y = 0; y < height; y++)
        {
            byte* row = src + y * srcStride;
            byte* yRow = yPlane + y * width;
            for (int x = 0; x < width; x++)
            {
                byte b = row[x * 4 + 0];
                byte g = row[x * 4 + 1];
                byte r = row[x * 4 + 2];
                // BT.601 limited-range luma in fixed point: pure white (255,255,255) gives
                // ((220·255+128)>>8)+16 = 235, and black gives 16.
                int yy = ((66 * r + 129 * g + 25 * b + 128) >> 8) + 16;
                yRow[x] = ClampByte(yy);
            }
        }

        // Each 2x2 block of pixels is averaged into one U,V pair; the even width and height set by
        // EncodeCore keep row1 and column x+1 inside the bitmap.
        for (int y = 0; y < height; y += 2)
        {
            byte* row0 = src + y * srcStride;
            byte* row1 = src + (y + 1) * srcStride;
            byte* uvRow = uvPlane + (y / 2) * width;
            for (int x = 0; x < width; x += 2)
            {
                int i = x * 4, j = (x + 1) * 4;
                int b = row0[i + 0] + row0[j + 0] + row1[i + 0] + row1[j + 0];
                int g = row0[i + 1] + row0[j + 1] + row1[i + 1] + row1[j + 1];
                int r = row0[i + 2] + row0[j + 2] + row1[i + 2] + row1[j + 2];
                b >>= 2; g >>= 2; r >>= 2;

                // Grey input, where r=g=b, cancels to u=v=128 because each set of coefficients
                // sums to zero.
                int u = ((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128;
                int v = ((112 * r - 94 * g - 18 * b + 128) >> 8) + 128;
                // NV12 stores U and V interleaved, U at even and V at odd byte offsets within each
                // chroma row.
                uvRow[x + 0] = ClampByte(u);
                uvRow[x + 1] = ClampByte(v);
            }
        }
    }

    private static byte ClampByte(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);

    /// <summary>
    /// Dash-separated hex of at most count leading bytes, for log lines.
    /// </summary>
    private static string Hex(byte[] d, int count)
        => BitConverter.ToString(d, 0, Math.Min(count, d.Length));

    /// <summary>
    /// تنظیمِ یک پارامترِ CodecAPI از نوعِ <c>VT_UI4</c>؛ پذیرفته\u200cشدن یا نشدن را برمی\u200cگرداند.
    /// </summary>
    private static bool TrySetCodecUInt32(ICodecAPI api, Guid key, uint value)
    {
        object v = value; // VT_UI4
        // Success is judged only by a non-negative HRESULT.
        return api.SetValue(ref key, ref v) >= 0;
    }

    private void TearDownMft()
    {
        try
        {
            // The stream is closed only if it was started; any failure in these messages is
            // swallowed, and any output the drain produces is not collected.
            if (_mft != null && _streaming)
            {
                _mft.ProcessMessage(MfConst.MFT_MESSAGE_NOTIFY_END_OF_STREAM, nint.Zero);
                _mft.ProcessMessage(MfConst.MFT_MESSAGE_COMMAND_DRAIN, nint.Zero);
                _mft.ProcessMessage(MfConst.MFT_MESSAGE_NOTIFY_END_STREAMING, nint.Zero);
            }
        }
        catch { /* best-effort */ }

        // The raw pointer is released before the sample it came from; each pointer is nulled so a
        // repeated teardown does nothing.
        if (_outSampleUnk != nint.Zero) { Marshal.Release(_outSampleUnk); _outSampleUnk = nint.Zero; }
        MfUtil.Release(_outBuffer); _outBuffer = null;
        MfUtil.Release(_outSample); _outSample = null;

        // _codecApi is the same object as _mft, so it is only dropped here and released with _mft.
        _codecApi = null;
        MfUtil.Release(_mft); _mft = null;
        _sequenceHeader = null;
        _streaming = false;
        // Balances the MfPlatform.Startup made in BuildMft.
        MfPlatform.Shutdown();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Repeated Dispose calls do nothing; later Encode calls return empty frames.
            if (_disposed) return;
            _disposed = true;
            TearDownMft();
        }
    }
}
