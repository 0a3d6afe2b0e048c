using System;

namespace Melromex.Shared;

/// <summary>
/// Shared so the desktop window and the phone cannot drift:
/// WHERE a press lands on the picture.
/// </summary>
public readonly record struct NormalizedPoint(double X, double Y);

public static class Viewport
{
    /// <summary>
    /// Where a click on the image view landed, as a point on the remote
    /// screen. null when it fell in the letterbox that the fit left around the
    /// picture — a click there has no destination and must not fire into the
    /// remote desktop as if it had hit it.
    ///
    /// The size of the displayed picture is derived from the captured one and
    /// the view size.
    /// </summary>
    public static NormalizedPoint? ClickToNormalized(
        int clickX, int clickY, int viewW, int viewH, int imgW, int imgH)
    {
        if (viewW <= 0 || viewH <= 0 || imgW <= 0 || imgH <= 0) return null;

        // The fit keeps the aspect ratio. For example, a 1000x500 view with a 1920x1080 image
        // gives scale 0.463, a shown size of 888.9x500, and bars of 55.6 on the left and right.
        var scale = Math.Min((double)viewW / imgW, (double)viewH / imgH);
        var shownW = imgW * scale;
        var shownH = imgH * scale;
        var offsetX = (viewW - shownW) / 2;
        var offsetY = (viewH - shownH) / 2;

        var x = clickX - offsetX;
        var y = clickY - offsetY;
        // The edges are inclusive, so both coordinates of a result always lie in 0..1.
        if (x < 0 || y < 0 || x > shownW || y > shownH) return null;

        return new NormalizedPoint(x / shownW, y / shownH);
    }
}
