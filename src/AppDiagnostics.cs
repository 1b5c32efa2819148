/*
 * Runs a self-test of the app's core logic and user interface, and writes its outputs to a
 * "diagnostics" folder under the current directory. Pure calculations run first: background
 * placement, multi-monitor layout, LRC parsing, playback timing, title cleanup, install path
 * checks and audio analysis. After that, each visualizer style and each client page is rendered to
 * PNG, and saved settings are read back. Every failed check throws an InvalidOperationException,
 * so result.txt is written only after every earlier step has passed.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rectangle = System.Drawing.Rectangle;

namespace WallpaperMusic;

internal static class AppDiagnostics
{
    public static void Run()
    {
        // A 1672×941 image is placed on a 5760×1088 three-screen canvas. Stretch must fill the
        // canvas exactly. Contain must keep the image's aspect ratio of about 1.777 at the full
        // height of 1088, which gives a width of about 1933 and a positive X offset. Cover must
        // match the full width of 5760, which makes the image about 3242 tall and so forces a
        // negative Y.
        var stretched = BackgroundPlacement.Calculate(5760, 1088, 1672, 941, "stretch", 1.5);
        var contained = BackgroundPlacement.Calculate(5760, 1088, 1672, 941, "contain", 1.5);
        var covering = BackgroundPlacement.Calculate(5760, 1088, 1672, 941, "cover", 1);
        if (stretched != new Rect(0, 0, 5760, 1088) ||
            contained.Height != 1088 || contained.X <= 0 ||
            Math.Abs(contained.Width / contained.Height - 1672.0 / 941) >.0001 ||
            covering.Width != 5760 || covering.Y >= 0)
            throw new InvalidOperationException("Ganzes Bild über drei Bildschirme: Strecken, Einpassen oder Ausfüllen fehlerhaft.");

        // The layout mixes a negative origin, a vertical offset of 8 and a taller screen at y =
        // -180, so the union is x from -1920 to 4480 and y from -180 to 1260, giving (-1920, -180,
        // 6400, 1440).
        DesktopDisplay[] displays =
        [
            new("left", new Rectangle(-1920, 8, 1920, 1080), false),
            new("center", new Rectangle(0, 0, 1920, 1080), true),
            new("right", new Rectangle(1920, -180, 2560, 1440), false)
        ];
        var allDisplays = DesktopLayout.Create("all", displays);
        if (allDisplays.Bounds != new Rectangle(-1920, -180, 6400, 1440))
            throw new InvalidOperationException("Panorama berücksichtigt negative Ursprünge oder versetzte Bildschirme nicht.");
        // The primary screen relative to the panorama: X = (0 + 1920) / 6400 = 0.3, Y = (0 + 180)
        // / 1440 = 0.125 and Width = 1920 / 6400 = 0.3.
        var relativeCenter = allDisplays.RelativeBounds(displays[1]);
        if (Math.Abs(relativeCenter.X - .3) > .0001 || Math.Abs(relativeCenter.Y - .125) > .0001 ||
            Math.Abs(relativeCenter.Width - .3) > .0001)
            throw new InvalidOperationException("Monitorgrenzen in der Vorschau stimmen nicht mit dem Desktop überein.");

        // An unknown monitor name must fall back to the display flagged as primary, and a known
        // name must select only that display.
        if (DesktopLayout.Create("missing", displays).Bounds != displays[1].Bounds ||
            DesktopLayout.Create("right", displays).Bounds != displays[2].Bounds)
            throw new InvalidOperationException("Einzelauswahl oder Rückfall auf den Hauptbildschirm fehlerhaft.");

        DesktopDisplay[] portrait =
        [
            displays[1],
            new("portrait", new Rectangle(1920, -840, 1080, 1920), false)
        ];
        // A portrait screen that extends above the primary one gives the union x from 0 to 3000
        // and y from -840 to 1080.
        if (DesktopLayout.Create("all", portrait).Bounds != new Rectangle(0, -840, 3000, 1920))
            throw new InvalidOperationException("Hochformat-Panorama falsch.");

        // The second line carries two timestamps and therefore becomes two entries, at 2.5 s and 6
        // s. The bare final timestamp must produce an entry with empty text, so four entries are
        // expected.
        var lines = LyricsService.ParseLrc("[00:00.00]Anfang\n[00:02.50][00:06.00]Unsere Testzeile\n[00:09.10]");
        if (lines.Count != 4 || lines[1].Seconds != 2.5 || lines[2].Seconds != 6 || lines[3].Text != "")
            throw new InvalidOperationException("LRC-Zeitmarken wurden nicht korrekt gelesen.");
        var playback = NowPlaying.Empty with { Position = 3, Playing = false, Lyrics = lines };
        // At position 3 s, the expected index is 1 (the 2.5 s line) with argument 0. With argument
        // 4 the expected index is 2, the 6 s line, as if the position were shifted to 7 s.
        if (playback.LineIndex(0) != 1 || playback.LineIndex(4) != 2)
            throw new InvalidOperationException("Liedtext-Zeilenwechsel oder Zeitkorrektur fehlerhaft.");
        if (NowPlaying.Empty.VisibleLyricsStatus != "" || NowPlaying.Empty.HasLyrics)
            throw new InvalidOperationException("Fehlende Liedtexte dürfen keinen Hinweis anzeigen.");
        var sampled = DateTimeOffset.UtcNow;
        // A sample taken 2 s ago at position 20 while playing must read about 22 s. This allows
        // 0.15 s for clock drift during the test.
        if (Math.Abs((NowPlaying.Empty with { Position = 20, SampleTime = sampled.AddSeconds(-2), Playing = true }).CurrentPosition - 22) > .15)
            throw new InvalidOperationException("Wiedergabeuhr läuft nicht im normalen Tempo.");

        // Every later renderer and sub-diagnostic writes its files here. Some later steps read
        // earlier outputs back as input images.
        var output = Path.Combine(Environment.CurrentDirectory, "diagnostics");
        Directory.CreateDirectory(output);
        CursorDiagnostics.Run(output);
        KineticDiagnostics.Run(output);
        AudioIsolationDiagnostics.UnitTests(output);
        PerformanceDiagnostics.Run();
        if (LyricsService.CleanTitle("Example (Official Video)") != "Example" ||
            LyricsService.CleanArtist("Artist - Topic") != "Artist")
            throw new InvalidOperationException("Bereinigung von Browser-Songdaten fehlgeschlagen.");
        var candidate = new LyricCandidate(1, "Example", "Artist", "Album", 200,
            new LyricsResult(lines, "", "Test"));
        // A candidate whose title matches only after cleanup, with a 1 s duration difference, must
        // reach 0.78. A "(Live)" candidate requested as the plain title must score exactly 0.
        if (LyricsService.MatchScore(candidate, "Example (Official Video)", "Artist", 201) < .78 ||
            LyricsService.MatchScore(candidate with { Title = "Example (Live)" }, "Example", "Artist", 200) != 0)
            throw new InvalidOperationException("Versionsabgleich für Liedtexte fehlerhaft.");

        // A relative escape and an absolute path must both be rejected with an
        // InvalidOperationException. Any other exception type would abort the run.
        foreach (var path in new[] { @"..\outside.txt", @"C:\outside.txt" })
        {
            var rejected = false;
            try { InstallationService.SafeFile(output, path); }
            catch (InvalidOperationException) { rejected = true; }
            if (!rejected) throw new InvalidOperationException("Installationspfad verlässt den App-Ordner.");
        }

        // 2048 samples of a 100 Hz sine at 48 kHz with amplitude 0.6, which is about 4.3 cycles.
        // This is the loud bass reference.
        var samples = Enumerable.Range(0, 2048).Select(i =>
            (float)(Math.Sin(2 * Math.PI * 100 * i / 48000) * .6)).ToArray();
        var frame = AudioCaptureService.Analyze(samples, 48000);
        var silent = AudioCaptureService.Analyze(new float[2048], 48000);
        var treble = AudioCaptureService.Analyze(Enumerable.Range(0, 2048).Select(i =>
            (float)(Math.Sin(2 * Math.PI * 6000 * i / 48000) * .08)).ToArray(), 48000);
        // A quiet 6 kHz tone with amplitude 0.08 must still lift some band from index 40 upward to
        // at least 0.25.
        if (treble.Bands.Skip(40).Max() < .25f)
            throw new InvalidOperationException("Höhen werden im Spektrum nicht ausreichend abgebildet.");
        // The bass frame must have a level above 0.3, and its strongest band must lie in the first
        // 20. Pure silence must give a level of exactly 0.
        if (frame.Level <= .3 || silent.Level != 0 ||
            frame.Bands.Take(20).Max() <= frame.Bands.Skip(40).Max())
            throw new InvalidOperationException("Audioanalyse: 100-Hz-Signal oder Stille wird falsch erkannt.");
        if (silent.Wave.Any(sample => sample != 0) || silent.Bands.Any(band => band != 0))
            throw new InvalidOperationException("Stille erzeugt Bewegung.");

        var settings = new VisualizerSettings();
        var surface = new VisualizerSurface { Width = 1280, Height = 720 };
        // The same bass frame is rendered once per style, including "None". Aurora.png and
        // Ring.png are reused as input images further down.
        foreach (var style in new[] { "Aurora", "Bars", "Mirror", "Blocks", "Ring", "Halo", "Wave", "None" })
        {
            settings.Style = style;
            surface.SetSettings(settings);
            surface.SetFrame(frame);
            Render(surface, Path.Combine(output, style + ".png"), 1280, 720);
        }

        settings.Style = "Halo";
        // Ring.png exists only because the style loop above has already run. Loading it must leave
        // ImageError empty.
        settings.BackgroundImage = Path.Combine(output, "Ring.png");
        surface.SetSettings(settings);
        if (!string.IsNullOrEmpty(surface.ImageError)) throw new InvalidOperationException(surface.ImageError);
        Render(surface, Path.Combine(output, "custom-image.png"), 1280, 720);
        settings.CenterImage = Path.Combine(output, "Aurora.png");
        surface.SetSettings(settings);
        Render(surface, Path.Combine(output, "ring-center-image.png"), 1280, 720);
        settings.CenterImage = "";

        var cover = new BitmapImage(new Uri(Path.Combine(output, "Aurora.png")));
        // Freezing makes the bitmap immutable, so it can be shared with rendering code outside the
        // thread that created it.
        cover.Freeze();
        surface.DiagnosticMedia = playback with
        {
            Key = "test", Title = "Eigene Testaufnahme", Artist = "Wallpaper Music",
            Cover = cover, Lyrics = lines
        };
        settings.BackgroundImage = "";
        surface.SetSettings(settings);
        Render(surface, Path.Combine(output, "song-cover-lyrics.png"), 1280, 720);
        settings.Style = "Ring";
        surface.SetSettings(settings);
        Render(surface, Path.Combine(output, "ring-with-cover.png"), 1280, 720);
        settings.Style = "Halo";
        surface.SetSettings(settings);
        Render(surface, Path.Combine(output, "halo-with-cover.png"), 1280, 720);
        // The two renders differ only in style. Identical PNG bytes would mean that Ring and Halo
        // draw the same picture while a cover is shown.
        if (File.ReadAllBytes(Path.Combine(output, "ring-with-cover.png")).SequenceEqual(
            File.ReadAllBytes(Path.Combine(output, "halo-with-cover.png"))))
            throw new InvalidOperationException("Ring und Halo unterscheiden sich mit Cover nicht.");
        surface.DiagnosticMedia = null;
        // A path that does not exist must set ImageError. The background is then cleared so that
        // later renders are unaffected.
        settings.BackgroundImage = Path.Combine(output, "missing.png");
        surface.SetSettings(settings);
        if (string.IsNullOrEmpty(surface.ImageError))
            throw new InvalidOperationException("Fehlende Bilddatei wurde nicht erkannt.");
        settings.BackgroundImage = "";

        // Saving and then loading each value checks that it survives the round trip through
        // settings-test.json, including nested cursor, kinetic and performance objects.
        var store = new SettingsService(Path.Combine(output, "settings-test.json"));
        settings.Motion = .72;
        settings.BackgroundFit = "stretch";
        settings.Mouse = new CursorSettings { Shape = "ring", HideAfterSeconds = 7.5, HotspotX = .5, HotspotY = .5 };
        settings.Kinetic.Depth = .8;
        settings.Performance.Renderer = "cpu";
        settings.Performance.TextureLimit = 1024;
        settings.Performance.RenderScale = .65;
        store.Save(settings);
        if (store.Load().Motion != .72 || store.Load().BackgroundFit != "stretch")
            throw new InvalidOperationException("Einstellungen wurden nicht gespeichert.");
        settings.PositionX = .72;
        settings.PositionY = .31;
        settings.Size = .22;
        settings.Monitor = "primary";
        store.Save(settings);
        var placement = store.Load();
        if (placement.Mouse.Shape != "ring" || placement.Mouse.HideAfterSeconds != 7.5 || placement.Mouse.HotspotX != .5)
            throw new InvalidOperationException("Mausdesign und Ruhezeit werden nicht gespeichert.");
        if (placement.Kinetic.Depth != .8)
            throw new InvalidOperationException("3D-Songtext-Einstellungen werden nicht gespeichert.");
        if (placement.Performance.Renderer != "cpu" || placement.Performance.TextureLimit != 1024 ||
            placement.Performance.RenderScale != .65)
            throw new InvalidOperationException("Grafikmodus und Speicherprofil werden nicht gespeichert.");
        if (placement.PositionX != .72 || placement.PositionY != .31 || placement.Size != .22 ||
            placement.Monitor != "primary") throw new InvalidOperationException("Position, Größe oder Bildschirm wurden nicht gespeichert.");

        using var audio = new AudioCaptureService();
        var visualizer = new VisualizerWindow(audio, settings);
        var main = new MainWindow(audio, store, visualizer, settings) { IsExiting = true };
        var content = (FrameworkElement)main.Content;
        Render(content, Path.Combine(output, "menu.png"), 1380, 850);
        // Each page is selected on the same window and rendered from its content element to its
        // own PNG.
        foreach (var page in new[] { "visualizer", "lyrics", "background", "elements", "audio", "mouse", "performance", "system" })
        {
            main.SelectPage(page);
            Render(content, Path.Combine(output, "client-" + page + ".png"), 1380, 850);
        }
        main.Close();
        visualizer.Close();
        surface.Stop();

        // The kinetic scene and the all-monitor panorama each need new windows built from the
        // changed settings. Both values are reset or changed afterwards.
        settings.SceneMode = "kinetic";
        var kineticVisualizer = new VisualizerWindow(audio, settings);
        var kineticMain = new MainWindow(audio, store, kineticVisualizer, settings) { IsExiting = true };
        kineticMain.SelectPage("lyrics");
        Render((FrameworkElement)kineticMain.Content, Path.Combine(output, "client-kinetic.png"), 1380, 850);
        kineticMain.Close();
        kineticVisualizer.Close();
        settings.SceneMode = "classic";
        settings.Monitor = "all";
        var panoramaVisualizer = new VisualizerWindow(audio, settings);
        var panoramaMain = new MainWindow(audio, store, panoramaVisualizer, settings) { IsExiting = true };
        var captured = DesktopLayout.Capture("all");
        // The preview's width-to-height ratio must equal the captured desktop bounds' ratio to
        // within 0.0001.
        if (Math.Abs(panoramaMain.Preview.Width / panoramaMain.Preview.Height -
            (double)captured.Bounds.Width / captured.Bounds.Height) > .0001)
            throw new InvalidOperationException("Panorama-Vorschau verwendet ein anderes Seitenverhältnis als der Desktop.");
        panoramaMain.SelectPage("background");
        Render((FrameworkElement)panoramaMain.Content, Path.Combine(output, "client-panorama.png"), 1380, 850);
        panoramaMain.Close();
        panoramaVisualizer.Close();
        File.WriteAllText(Path.Combine(output, "result.txt"),
            "PASS: logo/icon, performance presets, canvas-area and texture budgets, idle/fullscreen FPS, persisted CPU/GPU selection; isolated music audio, installer file protection, kinetic timing, cursor recovery, panorama; nine client pages.");
    }

    /// <summary>
    /// Renders an element to a PNG file without showing it on screen. Measure, Arrange and
    /// UpdateLayout give an element that has no window a real layout before capture. The bitmap
    /// uses 96 DPI so that its pixel size equals width × height, and File.Create overwrites any
    /// earlier file.
    /// </summary>
    internal static void Render(FrameworkElement element, string output, int width, int height)
    {
        element.Measure(new Size(width, height));
        element.Arrange(new Rect(0, 0, width, height));
        element.UpdateLayout();
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(output);
        encoder.Save(stream);
    }
}
