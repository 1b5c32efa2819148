/*
 * Measures frame pacing for the "cpu" renderer and then the "gpu" renderer on a visualizer window,
 * feeding both a fixed synthetic track with 80 synchronized lyric lines. For each renderer it
 * waits for the previous one to be released, switches and restarts if needed, waits until the
 * window is ready, and records frame intervals and render costs over ten seconds. It returns one
 * indented JSON row of statistics per renderer.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace WallpaperMusic;

internal static class RenderBenchmark
{
    /// <summary>
    /// Nearest-rank percentile that rounds up and expects sorted input; for 20 values at 0.95,
    /// ceil(19 × 0.95) = 19, which selects the last value. An empty array gives 0.
    /// </summary>
    internal static double Percentile(double[] data, double fraction) => data.Length == 0 ? 0 : data[Math.Min(data.Length - 1, (int)Math.Ceiling((data.Length - 1) * fraction))];

    internal static async Task<string> RunAsync(VisualizerWindow window, VisualizerSettings settings)
    {
        // Turns off pausing, idle reduction and scene variation so that only the renderer changes
        // the measured frame rate.
        settings.Paused = false; settings.Performance.PauseFullscreen = false; settings.Performance.ReduceWhenIdle = false; settings.ShowLyrics = true; settings.SceneMode = "classic"; settings.Style = "Ring";
        var source = NowPlaying.Empty with
        {
            Key = "performance-test", Title = "Flüssige Bilder", Artist = "Eigene Testzeilen", Duration = 240,
            Playing = true, Position = 12, SampleTime = DateTimeOffset.UtcNow,
            Lyrics = Enumerable.Range(0, 80).Select(index => new LyricLine(index * 3, $"Eigene Testzeile {index + 1} im fließenden Songtext")).ToArray(),
            LyricsStatus = "Synchronisiert"
        };
        var rows = new System.Collections.Generic.List<object>();
        foreach (var renderer in new[] { "cpu", "gpu" })
        {
            var releaseTimeout = DateTime.UtcNow.AddSeconds(25);
            while (window.RendererBusy && DateTime.UtcNow < releaseTimeout) await Task.Delay(100);
            settings.Performance.Renderer = renderer; window.ApplySettings(settings);
            if (window.RendererChangePending) await window.RestartRendererAsync();
            var startupTimeout = DateTime.UtcNow.AddSeconds(25);
            while (!window.IsReady && DateTime.UtcNow < startupTimeout) await Task.Delay(100);
            // A window that is not ready after the startup wait aborts the benchmark with its
            // diagnostics text.
            if (!window.IsReady) throw new InvalidOperationException(window.Diagnostics);
            window.DiagnosticMedia = source with { SampleTime = DateTimeOffset.UtcNow };
            window.ApplySettings(settings);
            // Rendering settles for 1.5 seconds before the probe starts, then frames are sampled
            // for 10 seconds.
            await Task.Delay(1500); await window.BeginFrameProbeAsync(); await Task.Delay(10000);
            using var document = JsonDocument.Parse(await window.EndFrameProbeAsync());
            var root = document.RootElement;
            var intervals = root.GetProperty("intervals").EnumerateArray().Select(value => value.GetDouble()).Order().ToArray();
            var costs = root.GetProperty("costs").EnumerateArray().Select(value => value.GetDouble()).Order().ToArray();
            // Elapsed is in milliseconds, so 590 frames over 10000 ms gives 59 fps; gaps100 counts
            // frame intervals longer than 100 ms.
            rows.Add(new { renderer, targetFps = settings.FramesPerSecond, frames = costs.Length, actualFps = Math.Round(costs.Length * 1000 / root.GetProperty("elapsed").GetDouble(), 2), median = Percentile(intervals, .5), p95 = Percentile(intervals, .95), worst = intervals.LastOrDefault(), renderP95 = Percentile(costs, .95), gaps100 = intervals.Count(gap => gap > 100), monitor = window.Layout.Bounds.ToString(), settings = JsonSerializer.SerializeToElement(settings.Performance) });
        }
        return JsonSerializer.Serialize(rows, new JsonSerializerOptions { WriteIndented = true });
    }
}
