/*
 * Builds the two type filters in unmanaged memory, asks MFTEnumEx for matching activation objects,
 * and activates them in the reported order until one yields an IMFTransform. Whatever the outcome,
 * the outer finally releases every pointer in the returned array and frees the array and both
 * filter buffers.
 */
namespace Melromex.Media;

using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

/// <summary>
/// Enumerates Media Foundation transforms and unwraps the IMFActivate array
/// MFTEnumEx hands back.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class MftFactory
{
    /// <summary>
    /// Returns the first transform that activates for the typed input/output
    /// pair, in the order MFTEnumEx reports them. Returns null when nothing can
    /// be activated.
    /// </summary>
    public static IMFTransform? Activate(Guid category, int flags, Guid inputSubtype, Guid outputSubtype)
    {
        // MFT_REGISTER_TYPE_INFO (major + subtype).
        var input = new TypeInfo { Major = MF.MajorTypeVideo, Subtype = inputSubtype };
        var output = new TypeInfo { Major = MF.MajorTypeVideo, Subtype = outputSubtype };

        // Each struct is two consecutive GUIDs, matching the MFT_REGISTER_TYPE_INFO layout, so
        // typeBytes is 32.
        var typeBytes = Marshal.SizeOf<TypeInfo>();
        var inputPtr = Marshal.AllocHGlobal(typeBytes);
        var outputPtr = Marshal.AllocHGlobal(typeBytes);
        IntPtr activates = IntPtr.Zero;
        int count = 0;

        try
        {
            Marshal.StructureToPtr(input, inputPtr, false);
            Marshal.StructureToPtr(output, outputPtr, false);

            int hr = MF.MFTEnumEx(category, flags, inputPtr, outputPtr, out activates, out count);
            if (hr != MF.S_OK)
                return null;

            for (int i = 0; i < count; i++)
            {
                // Entries are pointer-sized, so entry i sits at offset i * IntPtr.Size, which is 8
                // bytes per entry in a 64-bit process.
                var raw = Marshal.ReadIntPtr(activates, i * IntPtr.Size);
                if (raw == IntPtr.Zero) continue;
                // The wrapper holds its own reference, released in the inner finally; the raw
                // reference from MFTEnumEx is dropped separately in the outer finally, which is
                // why both loops read the same array.
                var activate = (IMFActivate)Marshal.GetObjectForIUnknown(raw);
                try
                {
                    var iid = typeof(IMFTransform).GUID;
                    if (activate.ActivateObject(ref iid, out var obj) == MF.S_OK &&
                        obj is IMFTransform transform)
                        return transform;
                }
                catch (COMException) { continue; }
                finally { Marshal.ReleaseComObject(activate); }
            }
            return null;
        }
        finally
        {
            // This also runs after the early return inside the loop, so entries that were never
            // visited are released too.
            if (activates != IntPtr.Zero)
            {
                for (int i = 0; i < count; i++)
                {
                    var raw = Marshal.ReadIntPtr(activates, i * IntPtr.Size);
                    if (raw != IntPtr.Zero) Marshal.Release(raw);
                }
                MF.CoTaskMemFree(activates);
            }
            Marshal.FreeHGlobal(inputPtr);
            Marshal.FreeHGlobal(outputPtr);
        }
    }

    private struct TypeInfo
    {
        public Guid Major;
        public Guid Subtype;
    }
}
