/*
 * Declares the Media Foundation constants, GUID keys and mfplat/ole32 entry points used by the
 * encoder, the startup reference count and the transform factory. The MF entry points return their
 * HRESULT as an int, so callers test results rather than catch exceptions. The interop calls take
 * GUID keys by ref, which is why callers copy each readonly field into a local first.
 */
namespace Melromex.Media;

using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

/// <summary>
/// Raw Media Foundation declarations for the H.264 hardware MFT path.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class MF
{
    /// <summary>
    /// Passed together by MediaFoundationRuntime.Acquire to MFStartup; the encoder itself never
    /// starts Media Foundation.
    /// </summary>
    public const int Version = 0x0002_0070;
    public const int StartupNoSocket = 0x1;
    /// <summary>
    /// Most callers compare against this exact value, so a positive success code is handled the
    /// same as a failure.
    /// </summary>
    public const int S_OK = 0;

    /// <summary>
    /// The unchecked casts keep each failure code as a negative int so it compares equal to a
    /// returned HRESULT; DrainOneOutput branches on the stream-change code.
    /// </summary>
    public const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
    public const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);
    public const int MF_E_NO_MORE_TYPES = unchecked((int)0xC00D36B9);
    public const int MF_E_NO_EVENTS_AVAILABLE = unchecked((int)0xC00D3E80);
    /// <summary>
    /// IMFAttributes::GetUINT32 on an unset key.
    /// </summary>
    public const int MF_E_ATTRIBUTENOTFOUND = unchecked((int)0xC00D36E6);

    // MFT_ENUM_FLAG
    public const int EnumFlagSyncMft = 0x1;
    public const int EnumFlagAsyncMft = 0x2;
    /// <summary>
    /// Bit flags meant to be OR-ed: TryCreate passes EnumFlagHardware | EnumFlagSortAndFilter, so
    /// 0x4 | 0x40 = 0x44.
    /// </summary>
    public const int EnumFlagHardware = 0x4;
    public const int EnumFlagFieldOfUse = 0x8;
    public const int EnumFlagLocalMft = 0x10;
    public const int EnumFlagSortAndFilter = 0x40;

    public const int H264ProfileBaseline = 66;
    public const int H264ProfileMain = 77;

    // MFT_MESSAGE_TYPE
    public const int MESSAGE_COMMAND_FLUSH = 0x0;
    public const int MESSAGE_COMMAND_DRAIN = 0x1;
    /// <summary>
    /// After the types are set the encoder sends BEGIN_STREAMING then START_OF_STREAM; Dispose
    /// sends END_OF_STREAM, END_STREAMING and then COMMAND_FLUSH.
    /// </summary>
    public const int MESSAGE_NOTIFY_BEGIN_STREAMING = 0x1000_0000;
    public const int MESSAGE_NOTIFY_END_STREAMING = 0x1000_0001;
    public const int MESSAGE_NOTIFY_END_OF_STREAM = 0x1000_0002;
    public const int MESSAGE_NOTIFY_START_OF_STREAM = 0x1000_0003;

    // MFT_OUTPUT_STREAM_INFO.dwFlags
    public const int OUTPUT_STREAM_PROVIDES_SAMPLES = 0x100;

    // IMFMediaEventGenerator::GetEvent flags / METransformNeedInput values.
    // mfobjects.h: MF_EVENT_FLAG_NO_WAIT = 0x1; METransformNeedInput = 601,
    // METransformHaveOutput = 602, METransformDrainComplete = 603.
    public const int EventFlagNoWait = 0x1;
    /// <summary>
    /// PumpAsync turns each NeedInput event into one input credit and each HaveOutput event into
    /// one DrainOneOutput call, and drops any other event type.
    /// </summary>
    public const int METransformNeedInput = 601;
    public const int METransformHaveOutput = 602;
    public const int METransformDrainComplete = 603;

    // Interlace mode value (MFVideoInterlace), not a MESSAGE constant.
    public const int InterlaceModeProgressive = 2;

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFStartup(int version, int flags);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFShutdown();

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFCreateMediaType(out IMFMediaType type);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFCreateSample(out IMFSample sample);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFCreateMemoryBuffer(int maxLength, out IMFMediaBuffer buffer);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFCreateAlignedMemoryBuffer(int maxLength, int alignment, out IMFMediaBuffer buffer);

    /// <summary>
    /// inputType and outputType point to MFT_REGISTER_TYPE_INFO blocks the caller allocates;
    /// activatePointers receives a COM-allocated array of count IMFActivate pointers, each of which
    /// the caller must release before freeing the array with CoTaskMemFree.
    /// </summary>
    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFTEnumEx(
        Guid category,
        int flags,
        IntPtr inputType,
        IntPtr outputType,
        out IntPtr activatePointers,
        out int count);

    [DllImport("ole32.dll", ExactSpelling = true)]
    public static extern void CoTaskMemFree(IntPtr ptr);

    /// <summary>MF_MT_FRAME_SIZE / FRAME_RATE are stored as width&lt;&lt;32|height.</summary>
    public static long PackRatio(int high, int low) => ((long)high << 32) | (uint)low;

    // Shared GUIDs.
    public static readonly Guid CategoryVideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
    public static readonly Guid CategoryVideoDecoder = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");

    public static readonly Guid MajorTypeVideo = new("73646976-0000-0010-8000-00aa00389b71");
    public static readonly Guid VideoFormatH264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid VideoFormatNv12 = new("3231564e-0000-0010-8000-00aa00389b71");

    /// <summary>
    /// Attribute keys set on media types in SetOutputType and SetInputType; frame size, frame rate
    /// and pixel aspect are 64-bit values from PackRatio, so 1920x1080 puts 1920 in the high half
    /// and 1080 in the low half.
    /// </summary>
    public static readonly Guid MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid MT_ALL_SAMPLES_INDEPENDENT = new("c9173739-5e56-461c-b713-46fb995cb95f");
    public static readonly Guid MT_MPEG2_PROFILE = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid MT_MAX_KEYFRAME_SPACING = new("c16eb52b-73a1-476f-8d62-839d6a020652");
    public static readonly Guid MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    public static readonly Guid MT_MINIMUM_DISPLAY_APERTURE = new("d7388766-18fe-48c6-a177-ee894867c8c4");
    /// <summary>
    /// Codec-specific header for H.264 (SPS/PPS), read from the committed output type.
    /// </summary>
    public static readonly Guid MT_MPEG_SEQUENCE_HEADER = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");
    /// <summary>
    /// CopyOut reads this UINT32 from each output sample; a nonzero value marks a clean point,
    /// which gets the sequence header prepended.
    /// </summary>
    public static readonly Guid SampleExtension_CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");

    /// <summary>
    /// Configure reads TRANSFORM_ASYNC and, when it is nonzero, sets TRANSFORM_ASYNC_UNLOCK to 1
    /// before any type is set; LOW_LATENCY serves both as an MFT attribute and as an ICodecAPI key.
    /// </summary>
    public static readonly Guid TRANSFORM_ASYNC = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    public static readonly Guid TRANSFORM_ASYNC_UNLOCK = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
    public static readonly Guid LOW_LATENCY = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    /// <summary>
    /// Keys for ICodecAPI.SetValue, whose values are boxed: ForceKeyFrame receives 1u, and GOP size
    /// receives fps * 2 as a uint, so 30 fps gives 60.
    /// </summary>
    public static readonly Guid CODECAPI_AVEncVideoForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
    public static readonly Guid CODECAPI_AVEncMPVGOPSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    public static readonly Guid CODECAPI_AVEncCommonRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    public static readonly Guid CODECAPI_AVEncCommonMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
}
