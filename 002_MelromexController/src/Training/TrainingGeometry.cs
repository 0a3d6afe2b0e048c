using Melromex.Shared;

namespace Melromex.Controller.Training;

/// <summary>A highlight's rectangle on the host's screen, in its pixels.</summary>
public readonly record struct HostRect(int X, int Y, int Width, int Height);

public static class TrainingGeometry
{
    /// <summary>
    /// The rectangle a drag between two points of the picture covers on a screen of the given
    /// size; null while that size is unknown or when either side is under <paramref name="minSize"/>.
    /// </summary>
    public static HostRect? DragToHostRect(NormalizedPoint a, NormalizedPoint b, int screenWidth, int screenHeight, int minSize)
    {
        if (screenWidth <= 0 || screenHeight <= 0) return null;
        int x0 = (int)Math.Round(Math.Clamp(Math.Min(a.X, b.X), 0, 1) * screenWidth);
        int y0 = (int)Math.Round(Math.Clamp(Math.Min(a.Y, b.Y), 0, 1) * screenHeight);
        int x1 = (int)Math.Round(Math.Clamp(Math.Max(a.X, b.X), 0, 1) * screenWidth);
        int y1 = (int)Math.Round(Math.Clamp(Math.Max(a.Y, b.Y), 0, 1) * screenHeight);
        return x1 - x0 < minSize || y1 - y0 < minSize ? null : new HostRect(x0, y0, x1 - x0, y1 - y0);
    }
}
