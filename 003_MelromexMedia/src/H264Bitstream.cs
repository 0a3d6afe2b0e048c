namespace Melromex.Media;

/// <summary>Reads just enough of an Annex-B H.264 stream to route it.</summary>
internal static class H264Bitstream
{
    /// <summary>
    /// True when the data opens with a start code (00 00 01 or 00 00 00 01) followed by a
    /// sequence (7) or picture (8) parameter set NAL.
    /// </summary>
    public static bool StartsWithParameterSet(byte[] data)
    {
        int at = data.Length >= 4 && data[0] == 0 && data[1] == 0 && data[2] == 0 && data[3] == 1 ? 4
            : data.Length >= 3 && data[0] == 0 && data[1] == 0 && data[2] == 1 ? 3
            : -1;
        if (at < 0 || at >= data.Length) return false;
        int nalType = data[at] & 0x1F;
        return nalType is 7 or 8;
    }
}
