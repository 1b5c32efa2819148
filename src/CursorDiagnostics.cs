/*
 * Self-tests for the cursor feature that throw InvalidOperationException at the first failed
 * check. Run leaves the real pointer alone: it renders the shapes, checks native hotspots, checks
 * clamping in CursorSettings.Normalize and drives CursorService through a recording fake.
 * RunNativeAsync changes the real Windows cursors, then starts a crash probe and waits for the
 * guard process to repair them.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Media.Imaging;

namespace WallpaperMusic;

static class CursorDiagnostics
{
    /// <summary>
    /// Fake backend that counts calls and keeps the last hidden flag. FailNext makes exactly the
    /// next Set throw, which exercises CursorService's error path.
    /// </summary>
    sealed class RecordingBackend : ICursorBackend
    {
        public int Sets, Restores;
        public bool Hidden, Disposed, FailNext;
        public void Set(CursorSettings settings, bool hidden)
        {
            if (FailNext) { FailNext = false; throw new InvalidOperationException("Erwarteter Testfehler"); }
            ++Sets; Hidden = hidden;
        }
        public void Restore() { ++Restores; Hidden = false; }
        public void Dispose() { Restore(); Disposed = true; }
    }

    public static async Task RunNativeAsync()
    {
        using (var native = new WindowsCursorBackend())
        {
            var settings = new CursorSettings { Enabled = true, Shape = "ring", Size = 48, HotspotX = .5, HotspotY = .5 };
            native.Set(settings, false);
            // With the custom design showing, role 32512 must have visible pixels. After hiding,
            // every role in CursorNative.Roles must be fully transparent, and after showing again
            // 32512 must be visible once more.
            if (CursorNative.SystemRoleIsTransparent(32512)) throw new InvalidOperationException("Eigenes Design bleibt unsichtbar.");
            native.Set(settings, true);
            foreach (var role in CursorNative.Roles)
                if (!CursorNative.SystemRoleIsTransparent(role)) throw new InvalidOperationException("Windows-Zeiger wurde nicht transparent: " + role);
            native.Set(settings, false);
            if (CursorNative.SystemRoleIsTransparent(32512)) throw new InvalidOperationException("Eigenes Design kehrt nicht zurück.");
        }
        if (CursorNative.SystemRoleIsTransparent(32512)) throw new InvalidOperationException("Windows-Zeiger wurde nicht wiederhergestellt.");
        var info = new ProcessStartInfo(Environment.ProcessPath!)
        { UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden };
        info.ArgumentList.Add("--cursor-crash-probe");
        using var crash = Process.Start(info)!;
        await crash.WaitForExitAsync();
        // CrashProbe ends with exit code 73, so any other code means the probe did not reach its
        // exit.
        if (crash.ExitCode != 73) throw new InvalidOperationException("Absturzprobe wurde nicht ausgeführt.");
        // The guard reacts to the probe's exit on its own schedule, so this polls up to 50 × 100
        // ms, about 5 s. If that runs out, it restores the cursors itself before failing.
        for (var attempt = 0; attempt < 50 && CursorNative.SystemRoleIsTransparent(32512); ++attempt)
            await Task.Delay(100);
        if (CursorNative.SystemRoleIsTransparent(32512))
        {
            CursorNative.RestoreDefaults();
            throw new InvalidOperationException("Wiederherstellung nach Prozessabbruch fehlgeschlagen.");
        }
        File.WriteAllText("cursor-native-test.txt", "PASS: real Windows cursor replacement, 13 transparent system roles, custom cursor return, Windows theme restore, crash guard restoration after abnormal exit.");
    }

    /// <summary>
    /// Runs in the child process. It hides every system cursor, which starts a CursorGuard, then
    /// exits with code 73 without disposing the backend, leaving the cursors transparent for the
    /// guard to repair.
    /// </summary>
    public static void CrashProbe()
    {
        var backend = new WindowsCursorBackend();
        backend.Set(new CursorSettings(), true);
        Environment.Exit(73);
    }

    public static void Run(string folder)
    {
        Directory.CreateDirectory(folder);
        foreach (var shape in new[] { "arrow", "ring", "cross", "dot" })
        {
            var image = CursorArtwork.Render(new CursorSettings { Shape = shape, Size = 48 });
            var pixels = new byte[48 * 48 * 4];
            // Stride 192 is 48 pixels × 4 bytes. Alpha is every fourth byte, and each shape must
            // have both opaque and fully transparent pixels.
            image.CopyPixels(pixels, 192, 0);
            if (!Enumerable.Range(0, 48 * 48).Any(i => pixels[i * 4 + 3] > 0)
                || !Enumerable.Range(0, 48 * 48).Any(i => pixels[i * 4 + 3] == 0))
                throw new InvalidOperationException("Mauszeiger-Form fehlt oder hat keine Transparenz: " + shape);
            var cursor = CursorNative.Create(image, .25, .75);
            try
            {
                var native = CursorNative.Inspect(cursor);
                // Hotspot fractions map onto pixels 0 to 47: 0.25 × 47 = 11.75 rounds to 12, and
                // 0.75 × 47 = 35.25 rounds to 35.
                if (native.HotspotX != 12 || native.HotspotY != 35 || native.IsIcon)
                    throw new InvalidOperationException("Nativer Mauszeiger oder Klickpunkt falsch.");
            }
            finally { CursorNative.Destroy(cursor); }
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var preview = File.Create(Path.Combine(folder, "cursor-" + shape + ".png"));
            encoder.Save(preview);
        }

        // Reads back the ring preview written in the loop above, so this must run after that loop.
        // At 64 px the top-left pixel must still be transparent.
        var imported = CursorArtwork.Render(new CursorSettings { Shape = "image", ImagePath = Path.Combine(folder, "cursor-ring.png"), Size = 64 });
        var importedPixels = new byte[64 * 64 * 4];
        imported.CopyPixels(importedPixels, 256, 0);
        if (importedPixels[3] != 0 || !Enumerable.Range(0, 64 * 64).Any(i => importedPixels[i * 4 + 3] > 0))
            throw new InvalidOperationException("Bild-Mauszeiger verliert Transparenz.");

        // Every field is out of range. The check expects NaN to become 5, hotspot 2 to clamp to 1,
        // size 500 to clamp to 128, and the unknown shape and colour to fall back to valid values.
        var settings = new CursorSettings { HideAfterSeconds = double.NaN, HotspotX = 2, Size = 500, Shape = "invalid", ColorHex = "invalid" };
        settings.Normalize();
        if (settings.HideAfterSeconds != 5 || settings.HotspotX != 1 || settings.Size != 128
            || settings.Shape != "arrow" || !CursorSettings.ValidColor(settings.ColorHex))
            throw new InvalidOperationException("Mauszeiger-Einstellungen werden nicht begrenzt.");

        var backend = new RecordingBackend();
        using (var service = new CursorService(backend))
        {
            var autoHideSettings = new CursorSettings { Enabled = true, AutoHide = true, HideAfterSeconds = 3 };
            service.Apply(autoHideSettings);
            // Timestamps are passed in rather than read from a clock. The first step at 1 s is
            // already past the 0.12 s delay that Apply measures on the service's own stopwatch, so
            // the pending design goes out.
            service.Step(-1920, 8, 1);
            if (backend.Sets != 1 || backend.Hidden) throw new InvalidOperationException("Eigenes Design wird nicht angewandt.");
            service.Step(-1920, 8, 3.99);
            if (service.IsHidden) throw new InvalidOperationException("Maus wird vor der Ruhezeit ausgeblendet.");
            // With 3 s to hide and the pointer still since 1 s, the pointer must stay visible at
            // 3.99 s and be hidden at 4 s.
            service.Step(-1920, 8, 4);
            if (!service.IsHidden || !backend.Hidden) throw new InvalidOperationException("Maus wird nicht nach der Ruhezeit ausgeblendet.");
            var sets = backend.Sets;
            service.Step(-1920, 8, 9);
            if (backend.Sets != sets || !service.IsHidden) throw new InvalidOperationException("Stehender Zeiger wird unnötig neu gesetzt.");
            service.Step(-1919, 8, 9.01);
            if (service.IsHidden || backend.Hidden) throw new InvalidOperationException("Bewegung blendet den Zeiger nicht wieder ein.");
            autoHideSettings.AutoHide = false; autoHideSettings.Enabled = false;
            service.Apply(autoHideSettings);
            if (backend.Restores == 0 || service.IsHidden) throw new InvalidOperationException("Ausschalten stellt Windows-Zeiger nicht wieder her.");
        }

        var systemBackend = new RecordingBackend();
        using (var service = new CursorService(systemBackend))
        {
            // Without a custom design, the first step at 10 s restores the Windows pointer, 12 s
            // hides it and the move at 12.01 s restores again, hence at least two Restores.
            service.Apply(new CursorSettings { AutoHide = true, HideAfterSeconds = 2 });
            service.Step(0, 0, 10); service.Step(0, 0, 12);
            if (!service.IsHidden) throw new InvalidOperationException("Ausblenden ohne eigenes Design fehlerhaft.");
            service.Step(1, 0, 12.01);
            if (service.IsHidden || systemBackend.Restores < 2) throw new InvalidOperationException("Windows-Zeiger kehrt bei Bewegung nicht zurück.");
            service.Step(1, 0, 15);
        }
        if (systemBackend.Hidden || !systemBackend.Disposed) throw new InvalidOperationException("Beenden lässt den Zeiger unsichtbar.");

        var failing = new RecordingBackend { FailNext = true };
        using (var service = new CursorService(failing))
        {
            // The first Set throws, and the service must record a message and call Restore.
            service.Apply(new CursorSettings { Enabled = true });
            service.Step(0, 0, 1);
            if (service.Error.Length == 0 || failing.Restores == 0)
                throw new InvalidOperationException("Native Fehler werden nicht sicher abgefangen.");
        }
    }
}
