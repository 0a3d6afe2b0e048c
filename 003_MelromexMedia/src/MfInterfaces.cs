using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Melromex.Media;

/// <summary>
/// The key/value store under every media type, sample, activation object and event. Declaration
/// order is the native vtable order, as in MfInterop.cs.
/// </summary>
[ComImport, SupportedOSPlatform("windows"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
internal interface IMFAttributes
{
    // IMFAttributes (30)
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetItem([In] ref Guid key, nint value);
    /// <summary>
    /// PreserveSig returns each HRESULT as an int instead of throwing, so every caller must check
    /// it.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetItemType([In] ref Guid key, out int type);
    [MethodImpl(MethodImplOptions.PreserveSig)] int CompareItem([In] ref Guid key, nint value, out bool result);
    [MethodImpl(MethodImplOptions.PreserveSig)] int Compare(nint theirs, int matchType, out bool result);
    /// <summary>
    /// UINT32 is read into a signed int; values above int.MaxValue come back negative and need an
    /// unchecked cast to uint.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetUINT32([In] ref Guid key, out int value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetUINT64([In] ref Guid key, out long value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetDouble([In] ref Guid key, out double value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetGUID([In] ref Guid key, out Guid value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetStringLength([In] ref Guid key, out int length);
    /// <summary>
    /// The caller owns the buffer; size counts characters and must leave room for the terminator,
    /// one more than GetStringLength reports.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetString([In] ref Guid key, nint value, int size, nint length);
    /// <summary>
    /// The string is allocated by Media Foundation and must be freed with Marshal.FreeCoTaskMem.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetAllocatedString([In] ref Guid key, out nint value, out int length);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetBlobSize([In] ref Guid key, out int size);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetBlob([In] ref Guid key, nint buf, int size, nint written);
    /// <summary>
    /// The blob is allocated by Media Foundation and must be freed with Marshal.FreeCoTaskMem.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetAllocatedBlob([In] ref Guid key, out nint buf, out int size);
    /// <summary>
    /// Returns a raw interface pointer that holds a reference the caller must Release.
    /// </summary>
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
    /// <summary>
    /// LockStore and UnlockStore must be paired, or other threads stay blocked on the store.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int LockStore();
    [MethodImpl(MethodImplOptions.PreserveSig)] int UnlockStore();
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetCount(out int count);
    /// <summary>
    /// Index runs from 0 to GetCount minus one.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetItemByIndex(int index, out Guid key, nint value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int CopyAllItems(nint dest);
}

/// <summary>
/// A block of memory behind a sample. Lock hands out a pointer valid until the matching Unlock.
/// </summary>
[ComImport, SupportedOSPlatform("windows"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
internal interface IMFMediaBuffer
{
    /// <summary>
    /// Every successful Lock needs one Unlock; maxLength is the capacity and currentLength the
    /// valid bytes.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int Lock(out nint buffer, out int maxLength, out int currentLength);
    [MethodImpl(MethodImplOptions.PreserveSig)] int Unlock();
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetCurrentLength(out int length);
    /// <summary>
    /// Must not exceed GetMaxLength.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetCurrentLength(int length);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetMaxLength(out int length);
}

/// <summary>
/// What MFTEnumEx hands back for each transform: the attributes first, then the three
/// activation methods.
/// </summary>
[ComImport, SupportedOSPlatform("windows"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("7fee9e9a-4a89-47a6-899c-b6a53a70fb67")]
internal interface IMFActivate : IMFAttributes
{
    // IMFAttributes (30)
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetItem([In] ref Guid key, nint value);
    /// <summary>
    /// A ComImport interface does not take its base's slots, so all 30 are declared again; dropping
    /// them would put ActivateObject in GetItem's slot.
    /// </summary>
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

    // IMFActivate custom (3)
    [MethodImpl(MethodImplOptions.PreserveSig)] int ActivateObject([In] ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
    /// <summary>
    /// ShutdownObject releases the activated object; DetachObject leaves its lifetime to the
    /// caller.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int ShutdownObject();
    [MethodImpl(MethodImplOptions.PreserveSig)] int DetachObject();
}

/// <summary>
/// The event queue an asynchronous transform drives its caller through.
/// </summary>
[ComImport, SupportedOSPlatform("windows"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("2cd0bd52-bcd5-4b89-b62c-eadc0c031e7d")]
internal interface IMFMediaEventGenerator
{
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetEvent(int flags, out IMFMediaEvent theEvent);
    /// <summary>
    /// The callback is a raw IMFAsyncCallback pointer that must stay alive until it is invoked.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int BeginGetEvent(nint callback, [MarshalAs(UnmanagedType.IUnknown)] object? state);
    [MethodImpl(MethodImplOptions.PreserveSig)] int EndGetEvent(nint result, out IMFMediaEvent theEvent);
    /// <summary>
    /// Value points to a PROPVARIANT owned by the caller.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int QueueEvent(int type, [In] ref Guid extendedType, int status, nint value);
}

/// <summary>
/// One event from the queue. The native GetType is named GetTypeInfo here, so it does not hide
/// object.GetType; the slot is the same.
/// </summary>
[ComImport, SupportedOSPlatform("windows"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("df598932-f10c-4e39-bba4-c308f101daa3")]
internal interface IMFMediaEvent : IMFAttributes
{
    // IMFAttributes (30)
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetItem([In] ref Guid key, nint value);
    /// <summary>
    /// Redeclared for the same reason as in IMFActivate: the four event methods must follow the 30
    /// attribute slots.
    /// </summary>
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

    // IMFMediaEvent custom (4)
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetTypeInfo(out int type);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetExtendedType(out Guid extendedType);
    /// <summary>
    /// The event's own HRESULT, separate from the call's return; both need checking.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetStatus(out int status);
    /// <summary>
    /// Writes a PROPVARIANT into caller memory, which the caller clears afterwards.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetValue(nint value);
}

/// <summary>
/// Encoder properties by GUID. Only SetValue is called; the slots before it are declared so it
/// lands in its own.
/// </summary>
[ComImport, SupportedOSPlatform("windows"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da")]
internal interface ICodecAPI
{
    /// <summary>
    /// These slots only hold position for SetValue; reordering them calls the wrong method.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int IsSupported([In] ref Guid api);
    [MethodImpl(MethodImplOptions.PreserveSig)] int IsModifiable([In] ref Guid api);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetParameterRange([In] ref Guid api, out object valueMin, out object valueMax, out object steppingDelta);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetParameterValues([In] ref Guid api, out nint values, out int valuesCount);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetDefaultValue([In] ref Guid api, out object value);
    [MethodImpl(MethodImplOptions.PreserveSig)] int GetValue([In] ref Guid api, out object value);
    /// <summary>
    /// The boxed type of value decides the VARIANT type the encoder receives.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)] int SetValue([In] ref Guid api, [In] ref object value);
}
