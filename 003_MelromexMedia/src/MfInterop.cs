/*
 * Declares the Windows Media Foundation structures and COM interfaces that managed code uses to
 * drive a media transform. An IMFTransform takes IMFSample inputs through ProcessInput and hands
 * results back through MFT_OUTPUT_DATA_BUFFER in ProcessOutput, while IMFMediaType values describe
 * the stream formats agreed through the type methods. Every method keeps PreserveSig, so it
 * returns its HRESULT as an int and throws no exception on failure, and callers must check that
 * value. The interfaces are bound by vtable position, so the member order in each declaration must
 * match the native layout exactly; inserting, removing or reordering a member shifts every later
 * slot, and calls then reach the wrong native function.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Melromex.Media;

/// <summary>
/// Sequential layout keeps the fields in declared order with native alignment. Each offset pairs a
/// whole part with a fraction in 1/65536 units, so OffsetX 10 with OffsetXFract 32768 means 10.5
/// pixels; the area's size follows as Width and Height.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MFVideoArea
{
    public ushort OffsetXFract;
    public short OffsetX;
    public ushort OffsetYFract;
    public short OffsetY;
    public int Width;
    public int Height;
}

/// <summary>
/// Filled by GetOutputStreamInfo. cbSize is the minimum byte size of an output buffer and
/// cbAlignment is its required alignment, both of which matter when the caller supplies its own
/// output samples.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MFT_OUTPUT_STREAM_INFO
{
    public int dwFlags;
    public int cbSize;
    public int cbAlignment;
}

/// <summary>
/// Filled by GetInputStreamInfo. The leading 64-bit latency, in 100-nanosecond units, places the
/// four int fields from offset 8 onward, giving a 24-byte struct that must match the native one.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MFT_INPUT_STREAM_INFO
{
    public long hnsMaxLatency;
    public int dwFlags;
    public int cbSize;
    public int cbMaxLookahead;
    public int cbAlignment;
}

/// <summary>
/// pSample and pEvents are raw pointers rather than interface types, so the marshaler neither adds
/// nor releases COM references on them and whoever reads them owns the reference counting. In a
/// 64-bit process each pointer sits on an 8-byte boundary, so padding follows dwStreamID and
/// dwStatus.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MFT_OUTPUT_DATA_BUFFER
{
    public int dwStreamID;
    public nint pSample; // IMFSample*
    public int dwStatus;
    public nint pEvents; // IMFCollection*
}

/// <summary>
/// The interface ID and IUnknown base let the runtime query a transform object for this vtable.
/// </summary>
[ComImport, SupportedOSPlatform("windows"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
internal interface IMFTransform
{
    // IMFTransform (23)
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetStreamLimits(out int inputMin, out int inputMax, out int outputMin, out int outputMax);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetStreamCount(out int inputs, out int outputs);
    /// <summary>
    /// The stream ID arrays are passed as raw pointers to caller-owned int buffers whose lengths
    /// are given by inputSize and outputSize.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetStreamIDs(int inputSize, nint inputIds, int outputSize, nint outputIds);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetInputStreamInfo(int streamId, out MFT_INPUT_STREAM_INFO info);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetOutputStreamInfo(int streamId, out MFT_OUTPUT_STREAM_INFO info);
    /// <summary>
    /// Out parameters typed as interfaces come back as runtime-callable wrappers, so the runtime
    /// manages their COM references instead of the caller releasing them by hand.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetAttributes(out IMFAttributes attributes);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetInputStreamAttributes(int streamId, out IMFAttributes attributes);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetOutputStreamAttributes(int streamId, out IMFAttributes attributes);
    [MethodImpl(MethodImplOptions.PreserveSig)] int DeleteInputStream(int streamId);
    [MethodImpl(MethodImplOptions.PreserveSig)] int AddInputStreams(int count, nint ids);
    /// <summary>
    /// typeIndex picks one entry from the transform's list of supported types; an index past the
    /// end yields a failure HRESULT rather than an exception.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetInputAvailableType(int streamId, int typeIndex, out IMFMediaType type);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetOutputAvailableType(int streamId, int typeIndex, out IMFMediaType type);
    /// <summary>
    /// flags carries the native set-type options, such as a test-only request that checks whether a
    /// type is accepted without applying it.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetInputType(int streamId, IMFMediaType type, int flags);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetOutputType(int streamId, IMFMediaType type, int flags);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetInputCurrentType(int streamId, out IMFMediaType type);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetOutputCurrentType(int streamId, out IMFMediaType type);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetInputStatus(int streamId, out int flags);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetOutputStatus(out int flags);
    /// <summary>
    /// Both bounds are sample times in 100-nanosecond units.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetOutputBounds(long lower, long upper);
    [MethodImpl(MethodImplOptions.PreserveSig)] int ProcessEvent(int streamId, nint theEvent);
    /// <summary>
    /// param is pointer-sized so that it matches the native ULONG_PTR argument on both 32-bit and
    /// 64-bit processes.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int ProcessMessage(int message, nint param);
    /// <summary>
    /// The sample is marshaled as an interface pointer, and the transform takes its own reference
    /// if it keeps the sample past the call.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int ProcessInput(int streamId, IMFSample sample, int flags);
    /// <summary>
    /// The ref parameter passes the address of a single MFT_OUTPUT_DATA_BUFFER, which the native
    /// method reads as an array of bufferCount entries, so bufferCount must equal the number of
    /// consecutive structs starting at that address. status receives the transform's overall output
    /// status flags.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int ProcessOutput(int flags, int bufferCount, ref MFT_OUTPUT_DATA_BUFFER buffers, out int status);
}

/// <summary>
/// All 30 attribute methods are redeclared ahead of the media-type methods because a ComImport
/// interface's vtable is built only from its own members after IUnknown. Without them, the five
/// media-type methods would land in the attribute slots.
/// </summary>
[ComImport, SupportedOSPlatform("windows"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
internal interface IMFMediaType : IMFAttributes
{
    // IMFAttributes (30)
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetItem([In] ref Guid key, nint value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetItemType([In] ref Guid key, out int type);
    /// <summary>
    /// A bool result is marshaled by default as a 4-byte Win32 BOOL, which matches the native out
    /// parameter.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int CompareItem([In] ref Guid key, nint value, out bool result);
    [MethodImpl(MethodImplOptions.PreserveSig)] int Compare(nint theirs, int matchType, out bool result);
    /// <summary>
    /// The typed getters return a failure HRESULT when the key is absent or holds a different type,
    /// and the out value is then unusable.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetUINT32([In] ref Guid key, out int value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetUINT64([In] ref Guid key, out long value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetDouble([In] ref Guid key, out double value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetGUID([In] ref Guid key, out Guid value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetStringLength([In] ref Guid key, out int length);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetString([In] ref Guid key, nint value, int size, nint length);
    /// <summary>
    /// The callee allocates the string with CoTaskMemAlloc and the caller must free it with
    /// CoTaskMemFree; GetAllocatedBlob follows the same rule.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetAllocatedString([In] ref Guid key, out nint value, out int length);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetBlobSize([In] ref Guid key, out int size);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetBlob([In] ref Guid key, nint buf, int size, nint written);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetAllocatedBlob([In] ref Guid key, out nint buf, out int size);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetUnknown([In] ref Guid key, [In] ref Guid riid, out nint ppv);
    /// <summary>
    /// value is a raw pointer to a caller-owned PROPVARIANT.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetItem([In] ref Guid key, nint value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int DeleteItem([In] ref Guid key);
    [MethodImpl(MethodImplOptions.PreserveSig)] int DeleteAllItems();
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetUINT32([In] ref Guid key, int value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetUINT64([In] ref Guid key, long value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetDouble([In] ref Guid key, double value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetGUID([In] ref Guid key, [In] ref Guid value);
    /// <summary>
    /// The string is marshaled as a null-terminated UTF-16 copy that lives only for the duration of
    /// the call.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetString([In] ref Guid key, [In, MarshalAs(UnmanagedType.LPWStr)] string value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetBlob([In] ref Guid key, nint buf, int size);
    /// <summary>
    /// The object is passed as its IUnknown pointer, and the attribute store takes its own
    /// reference to it.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetUnknown([In] ref Guid key, [In, MarshalAs(UnmanagedType.IUnknown)] object value);
    /// <summary>
    /// Each LockStore call is matched by an UnlockStore call.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int LockStore();
    [MethodImpl(MethodImplOptions.PreserveSig)] int UnlockStore();
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetCount(out int count);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetItemByIndex(int index, out Guid key, nint value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int CopyAllItems(nint dest);

    // IMFMediaType custom (5)
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetMajorType(out Guid major);
    [MethodImpl(MethodImplOptions.PreserveSig)] int IsCompressedFormat(out bool compressed);
    [MethodImpl(MethodImplOptions.PreserveSig)] int IsEqual(nint other, out int flags);
    /// <summary>
    /// The representation GUID is passed by value. A pointer obtained from GetRepresentation is
    /// handed back through FreeRepresentation with the same GUID.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetRepresentation(Guid representation, out nint rep);
    [MethodImpl(MethodImplOptions.PreserveSig)] int FreeRepresentation(Guid representation, nint rep);
}

/// <summary>
/// Like IMFMediaType, this interface repeats the same 30 attribute slots before its own methods, so
/// the sample methods reach the right native functions only while that repeated list stays
/// identical.
/// </summary>
[ComImport, SupportedOSPlatform("windows"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
internal interface IMFSample : IMFAttributes
{
    // IMFAttributes (30)
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetItem([In] ref Guid key, nint value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetItemType([In] ref Guid key, out int type);
    [MethodImpl(MethodImplOptions.PreserveSig)] int CompareItem([In] ref Guid key, nint value, out bool result);
    [MethodImpl(MethodImplOptions.PreserveSig)] int Compare(nint theirs, int matchType, out bool result);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetUINT32([In] ref Guid key, out int value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetUINT64([In] ref Guid key, out long value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetDouble([In] ref Guid key, out double value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetGUID([In] ref Guid key, out Guid value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetStringLength([In] ref Guid key, out int length);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetString([In] ref Guid key, nint value, int size, nint length);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetAllocatedString([In] ref Guid key, out nint value, out int length);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetBlobSize([In] ref Guid key, out int size);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetBlob([In] ref Guid key, nint buf, int size, nint written);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetAllocatedBlob([In] ref Guid key, out nint buf, out int size);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetUnknown([In] ref Guid key, [In] ref Guid riid, out nint ppv);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetItem([In] ref Guid key, nint value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int DeleteItem([In] ref Guid key);
    [MethodImpl(MethodImplOptions.PreserveSig)] int DeleteAllItems();
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetUINT32([In] ref Guid key, int value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetUINT64([In] ref Guid key, long value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetDouble([In] ref Guid key, double value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetGUID([In] ref Guid key, [In] ref Guid value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetString([In] ref Guid key, [In, MarshalAs(UnmanagedType.LPWStr)] string value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetBlob([In] ref Guid key, nint buf, int size);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetUnknown([In] ref Guid key, [In, MarshalAs(UnmanagedType.IUnknown)] object value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int LockStore();
    [MethodImpl(MethodImplOptions.PreserveSig)] int UnlockStore();
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetCount(out int count);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetItemByIndex(int index, out Guid key, nint value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int CopyAllItems(nint dest);

    // IMFSample custom (14)
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetSampleFlags(out int flags);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetSampleFlags(int flags);
    /// <summary>
    /// Sample time and duration are both in 100-nanosecond units.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetSampleTime(out long time);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetSampleTime(long time);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetSampleDuration(out long duration);
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetSampleDuration(long duration);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetBufferCount(out int count);
    /// <summary>
    /// index runs from zero to GetBufferCount minus one.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetBufferByIndex(int index, out IMFMediaBuffer buffer);
    /// <summary>
    /// Returns one buffer holding all of the sample's data, merging the buffers when the sample has
    /// more than one.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
    [MethodImpl(MethodImplOptions.PreserveSig)] int AddBuffer(IMFMediaBuffer buffer);
    [MethodImpl(MethodImplOptions.PreserveSig)] int RemoveBufferByIndex(int index);
    [MethodImpl(MethodImplOptions.PreserveSig)] int RemoveAllBuffers();
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetTotalLength(out int length);
    /// <summary>
    /// The target buffer must have room for GetTotalLength bytes.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int CopyToBuffer(IMFMediaBuffer buffer);
}
