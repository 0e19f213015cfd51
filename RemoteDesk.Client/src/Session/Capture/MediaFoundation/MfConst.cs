/*
 * Collects named integer constants for calling Media Foundation from managed code: startup
 * arguments, HRESULT success and error codes, transform message and output-stream flags, and H.264
 * profile and rate-control values. The class holds no state or logic; callers pass these values as
 * arguments or compare returned codes against them.
 */
namespace RemoteDesk.Client.Session.Capture.MediaFoundation;

/// <summary>
/// Media Foundation constants used by the H.264 hardware encoder path.
/// </summary>
internal static class MfConst
{
    public const int MF_VERSION = 0x00020070;
    public const int MFSTARTUP_FULL = 0x00000000;

    public const int S_OK = 0;
    public const int S_FALSE = 1;

    /// <summary>
    /// The unchecked cast is needed because these codes exceed int.MaxValue; it keeps the same 32
    /// bits as a negative int, which is how a signed HRESULT compares.
    /// </summary>
    public const int E_NOTIMPL = unchecked((int)0x80004001);
    public const int E_INVALIDARG = unchecked((int)0x80070057);

    // MF error HRESULTs surfaced by transform ProcessInput/ProcessOutput.
    public const int MF_E_INVALIDMEDIATYPE       = unchecked((int)0xC00D36B4);
    public const int MF_E_NOTACCEPTING           = unchecked((int)0xC00D36B5);
    public const int MF_E_ATTRIBUTENOTFOUND      = unchecked((int)0xC00D36E6);
    public const int MF_E_TRANSFORM_TYPE_NOT_SET = unchecked((int)0xC00D6D60);
    public const int MF_E_TRANSFORM_STREAM_CHANGE= unchecked((int)0xC00D6D61);
    public const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
    public const int MF_E_NO_MORE_TYPES          = unchecked((int)0xC00D36B9);

    public const int MFT_MESSAGE_COMMAND_FLUSH = 0x00000000;
    public const int MFT_MESSAGE_COMMAND_DRAIN = 0x00000001;
    public const int MFT_MESSAGE_NOTIFY_BEGIN_STREAMING = 0x10000000;
    public const int MFT_MESSAGE_NOTIFY_END_STREAMING = 0x10000001;
    public const int MFT_MESSAGE_NOTIFY_END_OF_STREAM = 0x10000002;
    public const int MFT_MESSAGE_NOTIFY_START_OF_STREAM = 0x10000003;

    /// <summary>
    /// Each value is a single bit, so test it with a bitwise AND rather than with equality.
    /// </summary>
    public const int MFT_OUTPUT_STREAM_PROVIDES_SAMPLES = 0x00000100;
    public const int MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES = 0x00000200;

    public const int MFVideoInterlace_Progressive = 2;

    /// <summary>H.264 Baseline profile.</summary>
    public const int eAVEncH264VProfile_Base = 66;
    /// <summary>H.264 Main profile.</summary>
    public const int eAVEncH264VProfile_Main = 77;

    /// <summary>
    /// ICodecAPI rate control mode: CBR (bitrate-driven).
    /// </summary>
    public const int eAVEncCommonRateControlMode_CBR = 0;
}
