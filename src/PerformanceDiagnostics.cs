/*
 * Runs a chain of self-checks over performance presets, frame-rate limits, fullscreen-cover
 * detection, process selection, memory totals, a native memory read of the current process and the
 * embedded app logo. Each check throws InvalidOperationException with a German message, so the
 * first failure ends the run. The preset checks share one settings object, so each step starts
 * from whatever the previous preset left behind, and reordering them changes what is being tested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using static System.Text.Encoding;

namespace WallpaperMusic;

internal static class PerformanceDiagnostics
{
    public static void Run()
    {
        var settings = new VisualizerSettings();
        var performance = settings.Performance;
        // A fresh settings object must start with the fullscreen pause off; it is then switched on
        // by hand to prove that applying a preset keeps an explicit user choice.
        if (performance.PauseFullscreen) throw new InvalidOperationException("Automatische Vollbildpause darf nicht ungefragt eingeschaltet sein.");
        performance.PauseFullscreen = true;
        // Setting the renderer to "cpu" before any preset lets the eco check below confirm that
        // presets also leave the renderer choice alone.
        performance.Renderer = "cpu";
        PerformanceSettings.ApplyPreset(settings, "eco");
        if (!performance.PauseFullscreen) throw new InvalidOperationException("Leistungsprofil überschreibt die ausdrücklich gewählte Vollbildpause.");
        // The reverse case: with the pause switched off by hand, a preset must not turn it back
        // on.
        performance.PauseFullscreen = false;
        PerformanceSettings.ApplyPreset(settings, "balanced");
        if (performance.PauseFullscreen) throw new InvalidOperationException("Leistungsprofil schaltet Vollbildpause wieder ein.");
        PerformanceSettings.ApplyPreset(settings, "eco");
        // The scale applies to both axes, so its square is the share of full pixel area rendered;
        // a scale of 0.7 gives 0.49 and passes the "< .5" test, while 0.71 gives about 0.504 and
        // fails.
        double ecoCost = performance.RenderScale * performance.RenderScale;
        if (settings.FramesPerSecond > 30 || ecoCost >= .5 || performance.TextureLimit != 1024 || performance.Quality != "low" || performance.Renderer != "cpu") throw new InvalidOperationException("Sparprofil spart keine echte Renderfläche oder überschreibt die CPU-Auswahl.");
        PerformanceSettings.ApplyPreset(settings, "quality");
        // Math.Sqrt(ecoCost) recovers the eco render scale, so the quality preset must render at a
        // larger scale, with a texture limit above 1024 and at least 60 fps.
        if (performance.RenderScale <= Math.Sqrt(ecoCost) || performance.TextureLimit <= 1024 || settings.FramesPerSecond < 60) throw new InvalidOperationException("Qualitätsprofil erhöht die Ausgabequalität nicht.");
        // Deliberately invalid values: Normalize must turn them into a finite scale and a positive
        // texture limit, and must map the unknown renderer name to "gpu".
        performance.RenderScale = double.NaN;
        performance.TextureLimit = -1;
        performance.Renderer = "RAM";
        performance.Normalize();
        if (!double.IsFinite(performance.RenderScale) || performance.TextureLimit <= 0 || performance.Renderer != "gpu") throw new InvalidOperationException("Ungültiger RAM-Rechenmodus oder Speichergrenzen werden akzeptiert.");
        // Four flag combinations, each with a 60 fps target, pin the expected caps to 5, 60, 1 and
        // 60, in the argument order EffectiveFps declares.
        if (PerformanceSettings.EffectiveFps(60, true, false, 0, false, true) != 5 || PerformanceSettings.EffectiveFps(60, true, true, 0, false, true) != 60 || PerformanceSettings.EffectiveFps(60, true, true, 1, true, true) != 1 || PerformanceSettings.EffectiveFps(60, false, true, 1, true, false) != 60)
            throw new InvalidOperationException("Ruhemodus, laufende Liedtexte oder Vollbildpause werden falsch begrenzt.");
        var monitor = new Rectangle(0, 0, 1920, 1080);
        var otherMonitor = new Rectangle(1920, 0, 1920, 1080);
        // allMonitors spans three 1920-pixel screens from x = -1920, so no single monitor
        // rectangle can contain it.
        var allMonitors = new Rectangle(-1920, 0, 5760, 1080);
        // Only the first case must count as covered. The others are a window on a different
        // monitor, one monitor against an all-monitor wallpaper, a captioned maximized window with
        // its 8-pixel overhang, and the desktop shell class.
        if (!PerformanceMonitor.CoversWallpaper("GameWindow", false, monitor, monitor)
            || PerformanceMonitor.CoversWallpaper("GameWindow", false, otherMonitor, monitor)
            || PerformanceMonitor.CoversWallpaper("GameWindow", false, monitor, allMonitors)
            || PerformanceMonitor.CoversWallpaper("NormalWindow", true, new Rectangle(-8, -8, 1936, 1096), monitor)
            || PerformanceMonitor.CoversWallpaper("Progman", false, allMonitors, monitor))
            throw new InvalidOperationException("Vollbildpause verwechselt Desktop, maximierte Fenster oder andere Monitore mit vollständig verdecktem Wallpaper.");
        if (!performance.BrowserArguments.Contains("disable-background-timer-throttling"))
            throw new InvalidOperationException("Desktop-Renderer darf nicht von Browser-Hintergrundtimern abhängen.");
        // The expected set keeps the root 10, the renderer 20 (listed twice but counted once) and
        // processes 11, 21 and 22, and leaves out 99.
        var sampledProcesses = new HashSet<int>(ResourceProcessSampler.SelectProcesses(10, new[] { 20, 20 }, new[]
        {
            new AudioProcess(11, 10, "WallpaperMusic"),
            new AudioProcess(21, 20, "msedgewebview2"),
            new AudioProcess(22, 21, "msedgewebview2"),
            new AudioProcess(99, 900, "wallpaper64")
        }));
        if (!sampledProcesses.SetEquals(new[] { 10, 11, 20, 21, 22 }))
            throw new InvalidOperationException("Prozesszählung lässt Unterprozesse aus oder zählt andere Wallpaper-Apps mit.");
        var memorySamples = new[]
        {
            new ResourceProcessSample(10, "Client", "Client", 1, 0, 32 * 1024 * 1024, 128 * 1024 * 1024),
            new ResourceProcessSample(20, "Renderer", "WebView2", 1, 0, 16 * 1024 * 1024, 128 * 1024 * 1024)
        };
        // PrivateTotal must add only the private bytes, 32 + 16 = 48 MiB, and ignore the 128 MiB
        // totals; a single sample with no private value must yield null rather than zero.
        if (ResourceProcessSampler.PrivateTotal(memorySamples) != 48 * 1024 * 1024
            || ResourceProcessSampler.PrivateTotal(new[] { memorySamples[0] with { PrivateWorkingSetBytes = null } }) is not null)
            throw new InvalidOperationException("Gemeinsame Speicherseiten werden weiterhin addiert oder fehlende Messwerte durch Null ersetzt.");
        // The current process is passed as both the target and the root, with no renderers, so
        // this reads real values from the running process.
        var nativeSample = ResourceProcessSampler.Read(Environment.ProcessId, Environment.ProcessId, new HashSet<int>(), AudioSourcePolicy.Snapshot());
        // A private value, when present and positive, must not exceed the total working set.
        if (nativeSample is null || nativeSample.TotalWorkingSetBytes <= 0 || nativeSample.PrivateWorkingSetBytes is > 0 && nativeSample.PrivateWorkingSetBytes > nativeSample.TotalWorkingSetBytes)
            throw new InvalidOperationException("Native RAM-Abfrage liefert ungültige Prozesswerte.");
        using var icon = typeof(BrandAssets).Assembly.GetManifestResourceStream("WallpaperMusic.Assets.AppIcon.ico")!;
        using var reader = new BinaryReader(icon, UTF8, true);
        // An icon file header holds a reserved zero, type 1 and an image count; at least seven
        // images are required.
        if (reader.ReadUInt16() != 0 || reader.ReadUInt16() != 1 || reader.ReadUInt16() < 7) throw new InvalidOperationException("Mehrgrößen-App-Icon fehlt.");
        var source = BrandAssets.Raster(32);
        var pixels = new byte[32 * 32 * 4];
        source.CopyPixels(pixels, 32 * 4, 0);
        // Each pixel is four bytes and the check treats the fourth as alpha: the top-left pixel
        // must be fully transparent, and at least one pixel must be visible.
        if (pixels[3] != 0 || !Enumerable.Range(0, 32 * 32).Any(index => pixels[index * 4 + 3] > 0)) throw new InvalidOperationException("App-Logo ist leer oder verliert seine transparenten Ecken.");
    }
}
