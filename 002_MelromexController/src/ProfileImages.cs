using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Melromex.Controller;

/// <summary>
/// The operator's picture, prepared on this machine and nowhere else — decoded,
/// cropped square, shrunk, rotated into normal position, and written out again as a
/// fresh JPEG with no EXIF and no way back to the file it came from.
///
/// One size in the whole system, decided here: an avatar is downloaded as bytes and
/// handed to a WPF control, and the size is what decides how fast a page full of
/// device lists opens. The cap matches the server's, so a pick that passes here is
/// one the server stores as sent.
/// </summary>
public static class ProfileImages
{
    /// <summary>Side of the stored square, in pixels.</summary>
    public const int Size = 256;

    /// <summary>The most a stored avatar may weigh — mirrored by the server, so a
    /// picture that passes here is one it stores as-is.</summary>
    public const int MaxBytes = 150 * 1024;

    /// <summary>
    /// A square JPEG of the picked image, or null when the file is not one — a
    /// corrupt file fails here, before anything is uploaded.
    ///
    /// The picture is cropped to its centre square and drawn under the rotation its
    /// orientation flag asks for, so the stored bytes are upright on their own, with
    /// nothing resting on a container flag.
    /// </summary>
    public static byte[]? SquareJpeg(byte[] file)
    {
        try
        {
            // Any decode failure, from a corrupt file to an unsupported format, lands in the catch
            // and gives null.
            using var stream = new MemoryStream(file);
            // Frame 0 only: an animated or multi-frame source comes out as one
            // still picture.
            var frame = BitmapDecoder.Create(
                    stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad)
                .Frames[0];
            // Centre square of the shorter side: 4000×3000 crops to 3000×3000 starting at x 500.
            var side = Math.Min(frame.PixelWidth, frame.PixelHeight);
            // A zero-width or zero-height image has no square to take.
            if (side <= 0) return null;
            var cropped = new CroppedBitmap(frame,
                new Int32Rect((frame.PixelWidth - side) / 2, (frame.PixelHeight - side) / 2,
                    side, side));
            var visual = new DrawingVisual();
            // Fant for the down-scale: the reduction is large, and a high-quality
            // filter keeps the small picture from aliasing.
            RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.Fant);
            using (var dc = visual.RenderOpen())
            {
                // White under the picture, so nothing left uncovered comes out black
                // in the JPEG.
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, Size, Size));
                // Rotating about the centre by the flag's angle is the whole
                // normalisation.
                dc.PushTransform(new RotateTransform(RotationOf(frame), Size / 2, Size / 2));
                // The whole square crop is scaled into 256×256 in one draw.
                dc.DrawImage(cropped, new Rect(0, 0, Size, Size));
                dc.Pop();
            }
            // 96 dpi, so the 256 units drawn map to exactly 256 pixels.
            var rendered = new RenderTargetBitmap(Size, Size, 96, 96, PixelFormats.Pbgra32);
            rendered.Render(visual);
            // Try lowest quality last: a photo that is busy even at q45 stays large,
            // and rejecting it is right — the server would refuse the same bytes.
            foreach (var q in new[] { 88, 75, 60, 45 })
            {
                var encoder = new JpegBitmapEncoder { QualityLevel = q };
                encoder.Frames.Add(BitmapFrame.Create(rendered));
                using var output = new MemoryStream();
                encoder.Save(output);
                if (output.Length <= MaxBytes) return output.ToArray();
            }
            // Still over the cap at the lowest quality, so the pick is refused before any upload.
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// What the file's own orientation flag asks to be drawn under — baked, so no
    /// consumer has to know that rotation lives in a container flag rather than in
    /// the raster. JPEG and TIFF say it; everything else does not.
    /// </summary>
    private static double RotationOf(BitmapSource source)
    {
        try
        {
            // Only a decoded frame carries the file's metadata; anything else is
            // upright by construction, so "no angle" is the right answer for it.
            if (source is not BitmapFrame frame) return 0;
            if (frame.Metadata is not BitmapMetadata metadata) return 0;
            // Tag 274 is the orientation value, in a JPEG's APP1 block or a TIFF's own IFD; a
            // missing or non-ushort value counts as upright.
            var query = metadata.Format == "tiff" ? "/ifd/{ushort=274}" : "/app1/ifd/{ushort=274}";
            return metadata.GetQuery(query) is ushort orientation
                ? orientation switch { 3 => 180, 6 => 90, 8 => 270, _ => 0 }
                : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>Decoded for the TopBar — null when the bytes are not a usable
    /// picture, in which case the caller keeps the initials.</summary>
    public static ImageSource? Decode(byte[]? bytes)
    {
        if (bytes is null || bytes.Length == 0) return null;
        try
        {
            using var stream = new MemoryStream(bytes);
            // OnLoad: the stream is disposed on return, so the pixels are read now.
            var frame = BitmapFrame.Create(
                stream,
                BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.OnLoad);
            // Frozen so the image can be handed across threads to the UI.
            frame.Freeze();
            return frame;
        }
        catch
        {
            return null;
        }
    }
}
