namespace Melromex.Media;

/// <summary>
/// The colour conversion in front of the encoder: BGRA screen pixels into NV12 (a full-size Y
/// plane, then one interleaved U/V plane at half size in both directions), BT.601 studio range.
/// </summary>
internal static class VideoColor
{
    /// <summary>NV12 halves the chroma both ways, so sizes are rounded down to even.</summary>
    public static int Even(int value) => value & ~1;

    /// <summary>Bytes of a tight NV12 picture: w·h of luma plus half that of chroma.</summary>
    public static int Nv12Size(int width, int height) => width * height * 3 / 2;

    public static unsafe void BgraToNv12(byte* bgra, int bgraStride, byte* nv12, int nv12Stride, int width, int height)
    {
        byte* uv = nv12 + (long)nv12Stride * height;
        for (int y = 0; y < height; y++)
        {
            byte* src = bgra + (long)bgraStride * y;
            byte* dst = nv12 + (long)nv12Stride * y;
            for (int x = 0; x < width; x++, src += 4)
                dst[x] = (byte)(((66 * src[2] + 129 * src[1] + 25 * src[0] + 128) >> 8) + 16);
        }

        // Each U/V pair is taken from the average of its 2x2 block.
        for (int y = 0; y + 1 < height; y += 2)
        {
            byte* row0 = bgra + (long)bgraStride * y;
            byte* row1 = row0 + bgraStride;
            byte* dst = uv + (long)nv12Stride * (y / 2);
            for (int x = 0; x + 1 < width; x += 2)
            {
                int o = x * 4;
                int b = (row0[o] + row0[o + 4] + row1[o] + row1[o + 4] + 2) >> 2;
                int g = (row0[o + 1] + row0[o + 5] + row1[o + 1] + row1[o + 5] + 2) >> 2;
                int r = (row0[o + 2] + row0[o + 6] + row1[o + 2] + row1[o + 6] + 2) >> 2;
                dst[x] = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                dst[x + 1] = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
            }
        }
    }
}
