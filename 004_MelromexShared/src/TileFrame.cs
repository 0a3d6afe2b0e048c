using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace Melromex.Shared;

/// <summary>
/// The partial-frame wire format (tile delta). One message on the stream
/// WebSocket does NOT have to be a whole picture: pixels that did not change
/// are not sent again. A frame here is a set of updated rectangles —
/// independent JPEGs — written into the image the client already has.
///
/// A client that did not understand the format would show only the changed
/// rectangle — a live picture cut into pieces. Hence the magic: a message
/// without it is treated as a complete JPEG.
///
/// Little-endian, fixed layout:
///   0   magic        "JKT1"
///   4   seq          uint32 — running frame number, for ordering and resync
///   8   width        uint16 — full frame width
///   10  height       uint16
///   12  flags        uint8  — bit0 set = full frame (resync)
///   13  rectCount    uint16
/// then per rect:
///   x,y      uint16
///   width    uint16
///   height   uint16
///   len      uint32
///   data     <len> bytes — a complete JPEG
/// </summary>
public static class TileFrame
{
    /// <summary>
    /// Header size: magic 4 + seq 4 + width 2 + height 2 + flags 1 + rectCount 2 = 15 bytes.
    /// </summary>
    private const int HeaderSize = 15;
    /// <summary>
    /// Per-rect header size: x, y, width and height at 2 bytes each, plus len at 4, is 12 bytes.
    /// </summary>
    private const int RectHeaderSize = 12;

    /// <summary>One updated rectangle and its JPEG.</summary>
    public readonly record struct Rect(int X, int Y, int Width, int Height, ReadOnlyMemory<byte> Jpeg);

    /// <summary>
    /// Requiring the whole header lets Parse read every header field without further bounds checks.
    /// </summary>
    public static bool IsTileFrame(ReadOnlySpan<byte> frame)
        => frame.Length >= HeaderSize && frame[0] == (byte)'J' && frame[1] == (byte)'K' && frame[2] == (byte)'T' && frame[3] == (byte)'1';

    /// <summary>
    /// The buffer is sized in a first pass so it is allocated once, exactly. Callers must keep
    /// sizes, coordinates and rect count within 0..65535, because the casts below drop higher bits
    /// silently.
    /// </summary>
    public static byte[] Write(uint seq, int width, int height, bool full, IReadOnlyList<Rect> rects)
    {
        var size = HeaderSize;
        foreach (var r in rects) size += RectHeaderSize + r.Jpeg.Length;

        var buf = new byte[size];
        var span = buf.AsSpan();

        "JKT1"u8.CopyTo(span);
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], seq);
        BinaryPrimitives.WriteUInt16LittleEndian(span[8..], (ushort)width);
        BinaryPrimitives.WriteUInt16LittleEndian(span[10..], (ushort)height);
        // Only bit0 has a meaning, so the other flag bits are always written as zero.
        span[12] = (byte)(full ? 1 : 0);
        BinaryPrimitives.WriteUInt16LittleEndian(span[13..], (ushort)rects.Count);

        var o = HeaderSize;
        foreach (var r in rects)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(span[o..], (ushort)r.X);
            BinaryPrimitives.WriteUInt16LittleEndian(span[(o + 2)..], (ushort)r.Y);
            BinaryPrimitives.WriteUInt16LittleEndian(span[(o + 4)..], (ushort)r.Width);
            BinaryPrimitives.WriteUInt16LittleEndian(span[(o + 6)..], (ushort)r.Height);
            BinaryPrimitives.WriteUInt32LittleEndian(span[(o + 8)..], (uint)r.Jpeg.Length);
            r.Jpeg.Span.CopyTo(span[(o + RectHeaderSize)..]);
            o += RectHeaderSize + r.Jpeg.Length;
        }

        return buf;
    }

    public sealed record Parsed(uint Seq, int Width, int Height, bool Full, IReadOnlyList<Rect> Rects);

    /// <summary>
    /// Parse a partial frame. null = not one (a plain JPEG frame, or damage).
    /// Every length is checked against the real message size: a frame that
    /// lies about its rectangles must not be able to read past its buffer.
    /// </summary>
    public static Parsed? Parse(ReadOnlyMemory<byte> frame)
    {
        var span = frame.Span;
        if (!IsTileFrame(span)) return null;

        var seq = BinaryPrimitives.ReadUInt32LittleEndian(span[4..]);
        var width = BinaryPrimitives.ReadUInt16LittleEndian(span[8..]);
        var height = BinaryPrimitives.ReadUInt16LittleEndian(span[10..]);
        var full = (span[12] & 1) != 0;
        var count = BinaryPrimitives.ReadUInt16LittleEndian(span[13..]);

        // A zero-sized picture is damage. A zero rectCount is not, and parses to an empty rect
        // list.
        if (width == 0 || height == 0) return null;

        var rects = new List<Rect>(count);
        var o = HeaderSize;
        for (var i = 0; i < count; i++)
        {
            // Checking before each rect means a rectCount larger than the rects actually present
            // returns null instead of throwing.
            if (span.Length - o < RectHeaderSize) return null;
            var x = BinaryPrimitives.ReadUInt16LittleEndian(span[o..]);
            var y = BinaryPrimitives.ReadUInt16LittleEndian(span[(o + 2)..]);
            var w = BinaryPrimitives.ReadUInt16LittleEndian(span[(o + 4)..]);
            var h = BinaryPrimitives.ReadUInt16LittleEndian(span[(o + 6)..]);
            var len = BinaryPrimitives.ReadUInt32LittleEndian(span[(o + 8)..]);
            o += RectHeaderSize;

            // A rectangle outside the picture, or with no area, is damage.
            if (w == 0 || h == 0 || x + w > width || y + h > height) return null;
            // The uint and int are compared as long, so a huge len cannot wrap. Once it passes,
            // the (int) casts below are safe.
            if (len > span.Length - o) return null;

            // Slice does not copy, so each Jpeg still points into the received message and is only
            // valid while that buffer stays unchanged.
            rects.Add(new Rect(x, y, w, h, frame.Slice(o, (int)len)));
            o += (int)len;
        }

        return new Parsed(seq, width, height, full, rects);
    }
}
