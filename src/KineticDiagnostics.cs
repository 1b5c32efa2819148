using System.IO;

namespace WallpaperMusic;

/// <summary>
/// Self-check of the 3D lyrics timing, run from AppDiagnostics beside CursorDiagnostics; throws
/// InvalidOperationException with a German message at the first broken rule.
/// </summary>
static class KineticDiagnostics
{
    public static void Run(string folder)
    {
        LyricLine[] lines =
        [
            new(10, "Ich sehe dich") { Words = [new(10, "Ich"), new(11, "sehe"), new(12.5, "dich")] },
            new(20, "I remember"),
            new(30, "Letzte Zeile")
        ];
        // Timed words switch exactly at their own times.
        if (KineticTimeline.Sample(lines, 10.99)?.Word != 0 || KineticTimeline.Sample(lines, 11)?.Word != 1 || KineticTimeline.Sample(lines, 12.5)?.Word != 2)
            throw new InvalidOperationException("3D-Songtext wechselt Wörter nicht zu ihren Zeitmarken.");
        // The timed line ends 2 s after its last word at 12.5 s.
        if (KineticTimeline.Sample(lines, 14.4) is null || KineticTimeline.Sample(lines, 14.5) is not null)
            throw new InvalidOperationException("Zeile mit Wortzeiten endet nicht 2 Sekunden nach dem letzten Wort.");
        // "I" and "remember" weigh 2 and 8 over their 2.5 s, so the second word starts at 20.5 s.
        var untimed = KineticTimeline.Sample(lines, 20.4);
        if (untimed?.Word != 0 || KineticTimeline.Sample(lines, 20.5)?.Word != 1 || untimed.Exact)
            throw new InvalidOperationException("Wörter ohne Zeitmarken werden nicht nach Länge verteilt.");
        // Whole-line mode keeps the line until the next one starts.
        var whole = KineticTimeline.Sample(lines, 29.9, 0, false);
        if (whole?.Line != 1 || whole.Words.Count != 1 || whole.Words[0] != "I remember")
            throw new InvalidOperationException("Ganze Zeilen bleiben nicht bis zur nächsten Zeile stehen.");

        var settings = new KineticSettings { X = 3, Size = double.NaN, Depth = -1, ColorHex = "gelb" };
        settings.Normalize();
        if (settings.X != .95 || settings.Size != .26 || settings.Depth != 0 || settings.ColorHex != "#FFE6A5")
            throw new InvalidOperationException("3D-Songtext-Einstellungen werden nicht begrenzt.");

        var surface = new VisualizerSurface { Width = 1280, Height = 720 };
        surface.SetSettings(new VisualizerSettings { SceneMode = "kinetic" });
        surface.DiagnosticMedia = NowPlaying.Empty with { Key = "kinetic", Title = "Eigene Testaufnahme", Artist = "Wallpaper Music", Position = 11.2, Lyrics = lines };
        AppDiagnostics.Render(surface, Path.Combine(folder, "kinetic.png"), 1280, 720);
        surface.Stop();
    }
}
