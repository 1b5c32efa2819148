/*
 * Holds cursor appearance and auto-hide options; Normalize forces each value back into its allowed
 * set or range, and Copy gives a shallow clone.
 */
using System.Text.RegularExpressions;

namespace WallpaperMusic;

public sealed class CursorSettings
{
    public bool Enabled { get; set; }
    public string Shape { get; set; } = "arrow";
    public string ColorHex { get; set; } = "#B992FF";
    public string OutlineHex { get; set; } = "#FFFFFF";
    public int Size { get; set; } = 36;
    public double HotspotX { get; set; } = .1;
    public double HotspotY { get; set; } = .08;
    public string ImagePath { get; set; } = "";
    public bool ReplaceHand { get; set; } = true;
    public bool AutoHide { get; set; }
    public double HideAfterSeconds { get; set; } = 5;

    public CursorSettings Copy() => (CursorSettings)MemberwiseClone();

    public void Normalize()
    {
        // Unknown shape names fall back to arrow.
        if (Shape is not ("arrow" or "ring" or "cross" or "dot" or "image")) Shape = "arrow";
        if (!ValidColor(ColorHex)) ColorHex = "#B992FF";
        if (!ValidColor(OutlineHex)) OutlineHex = "#FFFFFF";
        Size = Math.Clamp(Size, 16, 128);
        // NaN or infinite hotspots get their defaults; finite ones are clamped to 0..1, so 1.4
        // becomes 1.
        HotspotX = double.IsFinite(HotspotX) ? Math.Clamp(HotspotX, 0, 1) : .1;
        HotspotY = double.IsFinite(HotspotY) ? Math.Clamp(HotspotY, 0, 1) : .08;
        // The idle delay stays between half a second and two minutes, and NaN restores 5.
        HideAfterSeconds = double.IsFinite(HideAfterSeconds) ? Math.Clamp(HideAfterSeconds, .5, 120) : 5;
        ImagePath ??= "";
    }

    /// <summary>
    /// Only # followed by exactly six hex digits passes, so #FFF and names like red fail.
    /// </summary>
    public static bool ValidColor(string? color) => color is not null && Regex.IsMatch(color, "^#[0-9a-fA-F]{6}$");
}
