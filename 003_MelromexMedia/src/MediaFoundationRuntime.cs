/*
 * Keeps one MFStartup alive across all callers: each successful Acquire must be matched by one
 * Release, and the Release that brings the count to zero calls MFShutdown. A failed startup is
 * remembered, so later Acquire calls fail at once.
 */
namespace Melromex.Media;

using System;
using System.Runtime.Versioning;

/// <summary>
/// Ref-counted MFStartup/MFShutdown shared by the Media Foundation users.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class MediaFoundationRuntime
{
    private static readonly object Gate = new();
    private static int _refs;
    /// <summary>
    /// Once set it is never cleared, so a missing or failing Media Foundation is probed only once
    /// per process.
    /// </summary>
    private static bool _unavailable;

    public static bool Acquire()
    {
        lock (Gate)
        {
            if (_unavailable) return false;
            if (_refs > 0)
            {
                _refs++;
                return true;
            }
            try
            {
                if (MF.MFStartup(MF.Version, MF.StartupNoSocket) != 0)
                {
                    _unavailable = true;
                    return false;
                }
            }
            catch (DllNotFoundException)
            {
                _unavailable = true;
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                _unavailable = true;
                return false;
            }
            _refs = 1;
            return true;
        }
    }

    public static void Release()
    {
        lock (Gate)
        {
            // A Release with no outstanding Acquire is ignored rather than driving the count below
            // zero.
            if (_refs == 0) return;
            if (--_refs == 0)
                MF.MFShutdown();
        }
    }
}
