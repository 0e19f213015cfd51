using System.Runtime.InteropServices;

namespace RemoteDesk.Client.Session.Capture.MediaFoundation;

// Media Foundation declarations for the H.264 encoder and decoder. Vtable slots follow the Windows SDK
// headers (mfobjects.h, mftransform.h, strmif.h/icodecapi.h) in order; an interface stops after the
// last slot this program calls. Every method returns its HRESULT ([PreserveSig]).

internal static class MfUtil
{
    /// <summary>
    /// As an int, every HRESULT failure code is negative, so S_FALSE and other success codes pass.
    /// The thrown COMException carries hr as its ErrorCode.
    /// </summary>
    public static void Check(int hr, string what)
    {
        if (hr < 0) throw new COMException(what, hr);
    }

    /// <summary>Drops this program's reference to a COM object; null and managed objects are ignored.</summary>
    public static void Release(object? comObj)
    {
        // Once the wrapper's count reaches zero, any later call through it throws
        // InvalidComObjectException, so callers must not use the object again.
        if (comObj != null && Marshal.IsComObject(comObj)) Marshal.ReleaseComObject(comObj);
    }

    /// <summary>Two UINT32 in one UINT64 attribute (MFSetAttributeSize/Ratio): hi in the upper half.</summary>
    public static long Pack2UInt32(int hi, int lo) => (long)(uint)hi << 32 | (uint)lo;
}

/// <summary>
/// Each call returns an HRESULT for MfUtil.Check. Every object returned through an out parameter
/// holds a reference, which is dropped with MfUtil.Release.
/// </summary>
internal static class MfApi
{
    [DllImport("mfplat.dll")] public static extern int MFStartup(int version, int flags);
    [DllImport("mfplat.dll")] public static extern int MFCreateMediaType(out IMFMediaType type);
    [DllImport("mfplat.dll")] public static extern int MFCreateSample(out IMFSample sample);
    /// <summary>
    /// maxLength is the capacity. The buffer's current length starts at zero and must be set with
    /// SetCurrentLength after writing.
    /// </summary>
    [DllImport("mfplat.dll")] public static extern int MFCreateMemoryBuffer(int maxLength, out IMFMediaBuffer buffer);
}

/// <summary>
/// MFStartup, once per process, on first use; Media Foundation then stays up until the process ends.
/// The codecs call Startup on every build and Shutdown on every teardown, but a build can fail after
/// Startup and be retried, and a decoder can be disposed without ever building, so pairing the calls
/// with MFShutdown would let one session's teardown shut the platform down under another.
/// </summary>
internal static class MfPlatform
{
    private static readonly object _gate = new();
    /// <summary>
    /// Read and written only under _gate.
    /// </summary>
    private static bool _started;

    public static void Startup()
    {
        lock (_gate)
        {
            if (_started) return;
            // If MFStartup fails, Check throws before _started is set, so the next call tries
            // again.
            MfUtil.Check(MfApi.MFStartup(MfConst.MF_VERSION, MfConst.MFSTARTUP_FULL), "MFStartup");
            _started = true;
        }
    }

    public static void Shutdown() { }
}

/// <summary>CLSIDs (wmcodecdsp.h), attribute keys and formats (mfapi.h) and codec properties (codecapi.h).</summary>
internal static class MfGuid
{
    public static readonly Guid CLSID_CMSH264DecoderMFT = new("62ce7e72-4c71-4d20-b15d-452831a87d9d");
    public static readonly Guid CLSID_CMSH264EncoderMFT = new("6ca50344-051a-4ded-9779-a43305165e35");

    /// <summary>
    /// UINT32 attribute. A nonzero value asks the transform for low-latency processing.
    /// </summary>
    public static readonly Guid MF_LOW_LATENCY = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    public static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    /// <summary>
    /// UINT64 attribute packed with Pack2UInt32, with width in the upper half and height in the
    /// lower.
    /// </summary>
    public static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    /// <summary>
    /// Packed the same way, numerator high and denominator low. For example, 30 fps is 30 and 1.
    /// </summary>
    public static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    /// <summary>
    /// Packed as a ratio. Square pixels are 1 and 1.
    /// </summary>
    public static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    public static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid MF_MT_MPEG2_PROFILE = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid MF_MT_MAX_KEYFRAME_SPACING = new("c16eb52b-73a1-476f-8d62-839d6a020652");
    /// <summary>
    /// Blob attribute that carries the H.264 SPS and PPS parameter sets. Size it with GetBlobSize
    /// before calling GetBlob.
    /// </summary>
    public static readonly Guid MF_MT_MPEG_SEQUENCE_HEADER = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");
    /// <summary>
    /// UINT32 attribute on a sample. A nonzero value marks a frame that decodes without earlier
    /// frames.
    /// </summary>
    public static readonly Guid MFSampleExtension_CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");
    public static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00aa00389b71");
    /// <summary>FOURCC 'H264' in the media-type base GUID.</summary>
    public static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00aa00389b71");
    /// <summary>FOURCC 'NV12' in the media-type base GUID.</summary>
    public static readonly Guid MFVideoFormat_NV12 = new("3231564e-0000-0010-8000-00aa00389b71");

    /// <summary>
    /// Codec properties are set through ICodecAPI.SetValue rather than on the media type. Each one
    /// takes a VARIANT.
    /// </summary>
    public static readonly Guid CODECAPI_AVEncCommonRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    public static readonly Guid CODECAPI_AVEncCommonMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    public static readonly Guid CODECAPI_AVEncMPVDefaultBPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    public static readonly Guid CODECAPI_AVEncMPVGOPSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    public static readonly Guid CODECAPI_AVEncVideoForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
}

/// <summary>MFT_OUTPUT_STREAM_INFO (mftransform.h).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MFT_OUTPUT_STREAM_INFO
{
    /// <summary>
    /// Test this against MFT_OUTPUT_STREAM_PROVIDES_SAMPLES to learn who allocates output samples.
    /// </summary>
    public int dwFlags;
    /// <summary>
    /// Minimum buffer size in bytes when the caller allocates the output sample.
    /// </summary>
    public int cbSize;
    public int cbAlignment;
}

/// <summary>MFT_OUTPUT_DATA_BUFFER (mftransform.h); pSample is an IMFSample*, pEvents an IMFCollection*.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MFT_OUTPUT_DATA_BUFFER
{
    public int dwStreamID;
    /// <summary>
    /// The caller fills this when it allocates the sample, otherwise the transform does. A sample
    /// written here holds a reference the caller must release.
    /// </summary>
    public nint pSample;
    public int dwStatus;
    /// <summary>
    /// The transform may return an events collection here. The caller owns that reference and must
    /// release it.
    /// </summary>
    public nint pEvents;
}

/// <summary>IMFAttributes (mfobjects.h), slots 1–22 of 30.</summary>
[ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFAttributes
{
    /// <summary>
    /// Declaration order is the vtable order. Methods this program never calls still keep their
    /// places, and removing or reordering one shifts every call after it.
    /// </summary>
    [PreserveSig] int GetItem(ref Guid key, nint value);
    [PreserveSig] int GetItemType(ref Guid key, out int type);
    [PreserveSig] int CompareItem(ref Guid key, nint value, out int result);
    [PreserveSig] int Compare(nint theirs, int matchType, out int result);
    [PreserveSig] int GetUINT32(ref Guid key, out int value);
    [PreserveSig] int GetUINT64(ref Guid key, out long value);
    [PreserveSig] int GetDouble(ref Guid key, out double value);
    [PreserveSig] int GetGUID(ref Guid key, out Guid value);
    [PreserveSig] int GetStringLength(ref Guid key, out int length);
    [PreserveSig] int GetString(ref Guid key, nint buffer, int bufferChars, nint length);
    [PreserveSig] int GetAllocatedString(ref Guid key, out nint value, out int length);
    [PreserveSig] int GetBlobSize(ref Guid key, out int size);
    [PreserveSig] int GetBlob(ref Guid key, [Out] byte[] buffer, int bufferSize, ref int blobSize);
    [PreserveSig] int GetAllocatedBlob(ref Guid key, out nint buffer, out int size);
    [PreserveSig] int GetUnknown(ref Guid key, ref Guid iid, out nint unknown);
    [PreserveSig] int SetItem(ref Guid key, nint value);
    [PreserveSig] int DeleteItem(ref Guid key);
    [PreserveSig] int DeleteAllItems();
    [PreserveSig] int SetUINT32(ref Guid key, int value);
    [PreserveSig] int SetUINT64(ref Guid key, long value);
    [PreserveSig] int SetDouble(ref Guid key, double value);
    [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
}

/// <summary>IMFMediaType (mfobjects.h): the IMFAttributes slots again (COM interop does not inherit
/// them), slots 1–22 of 35.</summary>
[ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaType
{
    /// <summary>
    /// Same 22 slots in the same order as IMFAttributes. Calling methods beyond SetGUID needs the
    /// remaining attribute slots declared first.
    /// </summary>
    [PreserveSig] int GetItem(ref Guid key, nint value);
    [PreserveSig] int GetItemType(ref Guid key, out int type);
    [PreserveSig] int CompareItem(ref Guid key, nint value, out int result);
    [PreserveSig] int Compare(nint theirs, int matchType, out int result);
    [PreserveSig] int GetUINT32(ref Guid key, out int value);
    [PreserveSig] int GetUINT64(ref Guid key, out long value);
    [PreserveSig] int GetDouble(ref Guid key, out double value);
    [PreserveSig] int GetGUID(ref Guid key, out Guid value);
    [PreserveSig] int GetStringLength(ref Guid key, out int length);
    [PreserveSig] int GetString(ref Guid key, nint buffer, int bufferChars, nint length);
    [PreserveSig] int GetAllocatedString(ref Guid key, out nint value, out int length);
    [PreserveSig] int GetBlobSize(ref Guid key, out int size);
    [PreserveSig] int GetBlob(ref Guid key, [Out] byte[] buffer, int bufferSize, ref int blobSize);
    [PreserveSig] int GetAllocatedBlob(ref Guid key, out nint buffer, out int size);
    [PreserveSig] int GetUnknown(ref Guid key, ref Guid iid, out nint unknown);
    [PreserveSig] int SetItem(ref Guid key, nint value);
    [PreserveSig] int DeleteItem(ref Guid key);
    [PreserveSig] int DeleteAllItems();
    [PreserveSig] int SetUINT32(ref Guid key, int value);
    [PreserveSig] int SetUINT64(ref Guid key, long value);
    [PreserveSig] int SetDouble(ref Guid key, double value);
    [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
}

/// <summary>IMFSample (mfobjects.h): the 30 IMFAttributes slots, then its own up to AddBuffer.</summary>
[ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSample
{
    [PreserveSig] int GetItem(ref Guid key, nint value);
    [PreserveSig] int GetItemType(ref Guid key, out int type);
    [PreserveSig] int CompareItem(ref Guid key, nint value, out int result);
    [PreserveSig] int Compare(nint theirs, int matchType, out int result);
    [PreserveSig] int GetUINT32(ref Guid key, out int value);
    [PreserveSig] int GetUINT64(ref Guid key, out long value);
    [PreserveSig] int GetDouble(ref Guid key, out double value);
    [PreserveSig] int GetGUID(ref Guid key, out Guid value);
    [PreserveSig] int GetStringLength(ref Guid key, out int length);
    [PreserveSig] int GetString(ref Guid key, nint buffer, int bufferChars, nint length);
    [PreserveSig] int GetAllocatedString(ref Guid key, out nint value, out int length);
    [PreserveSig] int GetBlobSize(ref Guid key, out int size);
    [PreserveSig] int GetBlob(ref Guid key, [Out] byte[] buffer, int bufferSize, ref int blobSize);
    [PreserveSig] int GetAllocatedBlob(ref Guid key, out nint buffer, out int size);
    [PreserveSig] int GetUnknown(ref Guid key, ref Guid iid, out nint unknown);
    [PreserveSig] int SetItem(ref Guid key, nint value);
    [PreserveSig] int DeleteItem(ref Guid key);
    [PreserveSig] int DeleteAllItems();
    [PreserveSig] int SetUINT32(ref Guid key, int value);
    [PreserveSig] int SetUINT64(ref Guid key, long value);
    [PreserveSig] int SetDouble(ref Guid key, double value);
    [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
    /// <summary>
    /// These remaining attribute slots keep GetSampleFlags at the 31st position.
    /// </summary>
    [PreserveSig] int SetString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    [PreserveSig] int SetBlob(ref Guid key, byte[] buffer, int bufferSize);
    [PreserveSig] int SetUnknown(ref Guid key, nint unknown);
    [PreserveSig] int LockStore();
    [PreserveSig] int UnlockStore();
    [PreserveSig] int GetCount(out int count);
    [PreserveSig] int GetItemByIndex(int index, out Guid key, nint value);
    [PreserveSig] int CopyAllItems(nint dest);

    [PreserveSig] int GetSampleFlags(out int flags);
    [PreserveSig] int SetSampleFlags(int flags);
    [PreserveSig] int GetSampleTime(out long time);
    [PreserveSig] int SetSampleTime(long time);
    [PreserveSig] int GetSampleDuration(out long duration);
    [PreserveSig] int SetSampleDuration(long duration);
    [PreserveSig] int GetBufferCount(out int count);
    [PreserveSig] int GetBufferByIndex(int index, out IMFMediaBuffer buffer);
    [PreserveSig] int ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
    [PreserveSig] int AddBuffer(IMFMediaBuffer buffer);
}

/// <summary>IMFMediaBuffer (mfobjects.h), slots 1–4 of 5.</summary>
[ComImport, Guid("045fa593-8799-42b8-bc8d-8968c6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaBuffer
{
    /// <summary>
    /// The pointer is valid only until Unlock, and each successful Lock needs exactly one Unlock.
    /// maxLength is the capacity and currentLength is the number of valid bytes.
    /// </summary>
    [PreserveSig] int Lock(out nint buffer, out int maxLength, out int currentLength);
    [PreserveSig] int Unlock();
    [PreserveSig] int GetCurrentLength(out int length);
    /// <summary>
    /// Must not exceed the max length reported by Lock.
    /// </summary>
    [PreserveSig] int SetCurrentLength(int length);
}

/// <summary>IMFTransform (mftransform.h), all 23 slots.</summary>
[ComImport, Guid("bf94c121-5b05-4e6f-8000-ba598961414d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFTransform
{
    [PreserveSig] int GetStreamLimits(out int inputMin, out int inputMax, out int outputMin, out int outputMax);
    [PreserveSig] int GetStreamCount(out int inputs, out int outputs);
    [PreserveSig] int GetStreamIDs(int inputIdCount, nint inputIds, int outputIdCount, nint outputIds);
    [PreserveSig] int GetInputStreamInfo(int streamId, nint info);
    [PreserveSig] int GetOutputStreamInfo(int streamId, out MFT_OUTPUT_STREAM_INFO info);
    [PreserveSig] int GetAttributes(out IMFAttributes attributes);
    [PreserveSig] int GetInputStreamAttributes(int streamId, out IMFAttributes attributes);
    [PreserveSig] int GetOutputStreamAttributes(int streamId, out IMFAttributes attributes);
    [PreserveSig] int DeleteInputStream(int streamId);
    [PreserveSig] int AddInputStreams(int count, nint streamIds);
    [PreserveSig] int GetInputAvailableType(int streamId, int typeIndex, out IMFMediaType type);
    [PreserveSig] int GetOutputAvailableType(int streamId, int typeIndex, out IMFMediaType type);
    /// <summary>
    /// Passing null clears the stream's type.
    /// </summary>
    [PreserveSig] int SetInputType(int streamId, IMFMediaType? type, int flags);
    [PreserveSig] int SetOutputType(int streamId, IMFMediaType? type, int flags);
    [PreserveSig] int GetInputCurrentType(int streamId, out IMFMediaType type);
    [PreserveSig] int GetOutputCurrentType(int streamId, out IMFMediaType type);
    [PreserveSig] int GetInputStatus(int streamId, out int flags);
    [PreserveSig] int GetOutputStatus(out int flags);
    [PreserveSig] int SetOutputBounds(long lowerBound, long upperBound);
    [PreserveSig] int ProcessEvent(int streamId, nint mediaEvent);
    [PreserveSig] int ProcessMessage(int message, nint param);
    /// <summary>
    /// Returns MF_E_NOTACCEPTING while output is pending. Drain with ProcessOutput, then retry.
    /// </summary>
    [PreserveSig] int ProcessInput(int streamId, IMFSample sample, int flags);
    /// <summary>
    /// The array is [In, Out] so the pointers and status the transform writes into each element
    /// reach the caller.
    /// </summary>
    [PreserveSig] int ProcessOutput(int flags, int bufferCount, [In, Out] MFT_OUTPUT_DATA_BUFFER[] buffers, out int status);
}

/// <summary>ICodecAPI (strmif.h / icodecapi.h), slots 1–7 of 15; values travel as VARIANTs.</summary>
[ComImport, Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ICodecAPI
{
    [PreserveSig] int IsSupported(ref Guid api);
    [PreserveSig] int IsModifiable(ref Guid api);
    [PreserveSig] int GetParameterRange(ref Guid api, nint valueMin, nint valueMax, nint steppingDelta);
    [PreserveSig] int GetParameterValues(ref Guid api, out nint values, out int valuesCount);
    [PreserveSig] int GetDefaultValue(ref Guid api, nint value);
    [PreserveSig] int GetValue(ref Guid api, nint value);
    /// <summary>
    /// UnmanagedType.Struct marshals the boxed value as a VARIANT whose type follows the box, so
    /// int becomes VT_I4 and uint becomes VT_UI4.
    /// </summary>
    [PreserveSig] int SetValue(ref Guid api, [In, MarshalAs(UnmanagedType.Struct)] ref object value);
}
