/*
 * Computes the rectangle that places an image in a width-by-height area, centred on both axes.
 */
using System.Windows;

namespace WallpaperMusic;

public static class BackgroundPlacement
{
    public static Rect Calculate(double width, double height, double imageWidth, double imageHeight, string fit, double zoom = 1)
    {
        if (fit == "stretch")
            return new Rect(0, 0, width, height);
        // Any other fit covers the area: 1920x1080 over a 1000x1000 image gives scale 1.92 and top
        // -420.
        var scale = fit == "contain"
            ? Math.Min(width / imageWidth, height / imageHeight)
            : Math.Max(width / imageWidth, height / imageHeight) * zoom;
        return new((width - imageWidth * scale) / 2, (height - imageHeight * scale) / 2, imageWidth * scale, imageHeight * scale);
    }
}
