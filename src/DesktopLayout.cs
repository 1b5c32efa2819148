/*
 * Reads monitor geometry and reduces it to one chosen display or the union of all displays.
 * Helpers express a display as fractions of that area and build a signature from each display's
 * name, bounds and primary flag.
 */
using System.Windows.Forms;
using Rectangle = System.Drawing.Rectangle;

namespace WallpaperMusic;

public sealed record DesktopDisplay(string Name, Rectangle Bounds, bool Primary);

public sealed record DesktopLayout(Rectangle Bounds, IReadOnlyList<DesktopDisplay> Displays)
{
    public static DesktopLayout Capture(string monitor)
    {
        var displays = Screen.AllScreens
            .Select(screen => new DesktopDisplay(screen.DeviceName, screen.Bounds, screen.Primary))
            .ToArray();
        return Create(monitor, displays);
    }

    public static DesktopLayout Create(string monitor, IReadOnlyList<DesktopDisplay> displays)
    {
        // Zero-sized displays are dropped and the rest are ordered left to right, then top to
        // bottom.
        var screens = displays
            .Where(display => display.Bounds.Width > 0 && display.Bounds.Height > 0)
            .OrderBy(display => display.Bounds.Left)
            .ThenBy(display => display.Bounds.Top)
            .ToArray();
        if (screens.Length == 0) throw new InvalidOperationException("Kein Bildschirm verfügbar.");
        // If no display is flagged primary, the leftmost one stands in.
        var primary = screens.FirstOrDefault(display => display.Primary) ?? screens[0];
        if (monitor != "all")
        {
            // An unknown monitor name falls back to the primary display.
            var selected = screens.FirstOrDefault(display => display.Name == monitor) ?? primary;
            return new(selected.Bounds, [selected]);
        }
        // Displays at 0,0 1920x1080 and 1920,0 1280x1024 give the union 0,0 3200x1080.
        var bounds = screens.Select(display => display.Bounds).Aggregate(Rectangle.Union);
        return new(bounds, screens);
    }

    /// <summary>
    /// With that union, the second display maps to X .6, Width .4 and Height about .95.
    /// </summary>
    public (double X, double Y, double Width, double Height) RelativeBounds(DesktopDisplay display) => (
        (double)(display.Bounds.Left - Bounds.Left) / Bounds.Width,
        (double)(display.Bounds.Top - Bounds.Top) / Bounds.Height,
        (double)display.Bounds.Width / Bounds.Width,
        (double)display.Bounds.Height / Bounds.Height);

    public string Signature => string.Join(";", Displays.Select(display => $"{display.Name}:{display.Bounds}:{display.Primary}"));
}
