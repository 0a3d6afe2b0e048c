using Melromex.Media;

namespace Melromex.Tests;

public class MediaTests
{
    [Fact]
    public unsafe void BgraBecomesNv12WithBt601Levels()
    {
        // 4x2: a white, black, red and blue column pair; rows alike.
        byte[] px = { 255, 255, 255, 255, 255, 255, 255, 255, 0, 0, 255, 255, 255, 0, 0, 255 };
        // The stride is 16, from 4 pixels of 4 bytes each; two rows make 32 bytes.
        var bgra = new byte[32];
        px.CopyTo(bgra, 0);
        px.CopyTo(bgra, 16);
        var nv12 = new byte[VideoColor.Nv12Size(4, 2)];
        // The size is 4x2 luma plus half that again for interleaved chroma: 8 + 4 = 12.
        Assert.Equal(12, nv12.Length);
        fixed (byte* s = bgra) fixed (byte* d = nv12)
            VideoColor.BgraToNv12(s, 16, d, 4, 4, 2);

        Assert.Equal(new byte[] { 235, 235, 82, 41 }, nv12[..4]);
        Assert.Equal(nv12[..4], nv12[4..8]);
        // White: neutral chroma. Red and blue averaged: U and V both lifted.
        Assert.Equal(new byte[] { 128, 128 }, nv12[8..10]);
        Assert.Equal(new byte[] { 165, 175 }, nv12[10..12]);
        // Even rounds down: 641 gives 640.
        Assert.Equal(640, VideoColor.Even(641));
    }

    [Theory]
    [InlineData(new byte[] { 0, 0, 0, 1, 0x67, 0x42 }, true)]
    [InlineData(new byte[] { 0, 0, 1, 0x68, 0xCE }, true)]
    [InlineData(new byte[] { 0, 0, 0, 1, 0x65, 0x88 }, false)]
    [InlineData(new byte[] { 0x67, 0, 0, 1 }, false)]
    [InlineData(new byte[] { 0, 0, 1 }, false)]
    public void ParameterSetAtTheStart(byte[] data, bool expected) =>
        Assert.Equal(expected, H264Bitstream.StartsWithParameterSet(data));

    [Fact]
    public void NoHardwareEncoderWithoutMediaFoundation()
    {
        Assert.Null(H264HardwareEncoder.TryCreate(1280, 720, 30));
        Assert.Null(H264HardwareEncoder.TryCreate(16, 16, 30));
    }
}
