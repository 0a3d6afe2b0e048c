// Example of Melromex.Media: asks for a hardware H.264 encoder of the given size, feeds it frames
// of a bar moving across a dark screen, asks for a key frame once, and writes what comes back as an
// Annex-B .h264 file.
//   Melromex.Media.Example <width> <height> <out.h264>
using System.Runtime.InteropServices;
using Melromex.Media;

// The encoder is Windows only; off Windows TryCreate answers null, which is what this program reports.
#pragma warning disable CA1416

const int Fps = 30, Frames = 60, KeyFrameAt = 30;

if (args.Length < 3 || !int.TryParse(args[0], out var width) || !int.TryParse(args[1], out var height))
{
    Console.WriteLine("usage: Melromex.Media.Example <width> <height> <out.h264>");
    return 2;
}

using var encoder = H264HardwareEncoder.TryCreate(width, height, Fps);
if (encoder is null)
{
    Console.WriteLine($"No hardware H.264 encoder for {width}x{height} on this machine (Media Foundation is needed).");
    return 1;
}
Console.WriteLine($"Encoder {encoder.Width}x{encoder.Height} at {Fps} fps, {(encoder.IsAsync ? "asynchronous" : "synchronous")}.");

int stride = encoder.Width * 4;
// Pinned, so its address can be handed to Encode.
var bgra = GC.AllocateArray<byte>(stride * encoder.Height, pinned: true);
int bar = Math.Max(2, encoder.Width / 16);
using var output = File.Create(args[2]);
long total = 0;
for (int frame = 0; frame < Frames; frame++)
{
    int left = frame * (encoder.Width - bar) / (Frames - 1);
    for (int y = 0; y < encoder.Height; y++)
        for (int x = 0; x < encoder.Width; x++)
        {
            int i = y * stride + x * 4;
            byte shade = x >= left && x < left + bar ? (byte)230 : (byte)40;
            (bgra[i], bgra[i + 1], bgra[i + 2], bgra[i + 3]) = (shade, shade, shade, 255);
        }
    if (frame == KeyFrameAt) encoder.RequestKeyFrame();
    var h264 = encoder.Encode(Marshal.UnsafeAddrOfPinnedArrayElement(bgra, 0), stride);
    if (h264 is null)
    {
        Console.WriteLine($"frame {frame}: no output yet");
        continue;
    }
    output.Write(h264);
    total += h264.Length;
    Console.WriteLine($"frame {frame}: {h264.Length} bytes" + (frame == KeyFrameAt ? " (key frame asked for)" : ""));
}
Console.WriteLine($"Wrote {total} bytes to {args[2]}.");
return 0;
