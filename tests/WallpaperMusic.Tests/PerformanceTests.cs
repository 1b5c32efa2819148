/*
 * Tests presets and Normalize on PerformanceSettings, the frame rate EffectiveFps settles on, and
 * the check whether a window covers the wallpaper. It also tests how ResourceProcessSampler picks
 * processes and totals their memory and CPU. Processes are given as id, parent id and name.
 */
using Xunit;
using Rectangle = System.Drawing.Rectangle;

namespace WallpaperMusic.Tests;

public class PerformanceTests
{
    [Fact]
    public void PresetsKeepTheRendererAndTheFullscreenChoice()
    {
        var settings = new VisualizerSettings();
        settings.Performance.Renderer = "cpu";
        settings.Performance.PauseFullscreen = true;

        // A preset leaves the renderer and the fullscreen-pause choice alone; eco sets 20 fps and
        // a texture limit of 1024.
        PerformanceSettings.ApplyPreset(settings, "eco");
        Assert.Equal(("cpu", true, 20, 1024), (settings.Performance.Renderer, settings.Performance.PauseFullscreen, settings.FramesPerSecond, settings.Performance.TextureLimit));

        settings.Performance.PauseFullscreen = false;
        PerformanceSettings.ApplyPreset(settings, "quality");
        Assert.Equal((false, 60, 1.0), (settings.Performance.PauseFullscreen, settings.FramesPerSecond, settings.Performance.RenderScale));

        // After the quality preset, applying custom leaves the profile as balanced at 30 fps.
        PerformanceSettings.ApplyPreset(settings, "custom");
        Assert.Equal(("balanced", 30), (settings.Performance.Profile, settings.FramesPerSecond));
    }

    [Fact]
    public void NormalizeReplacesUnusableValues()
    {
        var performance = new PerformanceSettings { Renderer = "RAM", Quality = "ultra", RenderScale = double.NaN, TextureLimit = -1 };
        performance.Normalize();
        // Unknown renderer and quality names fall back to gpu and balanced, a NaN scale to 1.0 and
        // a negative texture limit to 2048. Later a scale of .3 is raised to .5.
        Assert.Equal(("gpu", "balanced", 1.0, 2048), (performance.Renderer, performance.Quality, performance.RenderScale, performance.TextureLimit));

        performance.RenderScale = .3;
        performance.Normalize();
        Assert.Equal(.5, performance.RenderScale);
    }

    [Fact]
    public void FullscreenPauseWinsOverIdleWhichWinsOverTheClamp()
    {
        // With the fifth and sixth flags set the rate is 1, and clearing the sixth gives 5. A
        // level of .5 keeps the asked 60, while 240 is held to 120 and 5 is raised to 15.
        Assert.Equal(1, PerformanceSettings.EffectiveFps(60, true, false, 0, true, true));
        Assert.Equal(5, PerformanceSettings.EffectiveFps(60, true, false, 0, true, false));
        Assert.Equal(60, PerformanceSettings.EffectiveFps(60, true, false, .5f, false, true));
        Assert.Equal(120, PerformanceSettings.EffectiveFps(240, true, true, 0, false, true));
        Assert.Equal(15, PerformanceSettings.EffectiveFps(5, false, false, 0, false, false));
    }

    [Fact]
    public void OnlyACaptionlessWindowOverTheWholeWallpaperCoversIt()
    {
        var monitor = new Rectangle(0, 0, 1920, 1080);
        var panorama = new Rectangle(-1920, 0, 5760, 1080);

        // A window counts only when it has no caption and its rectangle equals the wallpaper's.
        // One moved to the next monitor, one smaller than the panorama, and a captioned window
        // reaching 8 px past each edge do not count. The WorkerW class is ignored even when it
        // spans everything.
        Assert.True(PerformanceMonitor.CoversWallpaper("GameWindow", false, monitor, monitor));
        Assert.False(PerformanceMonitor.CoversWallpaper("GameWindow", false, new Rectangle(1920, 0, 1920, 1080), monitor));
        Assert.False(PerformanceMonitor.CoversWallpaper("GameWindow", false, monitor, panorama));
        Assert.False(PerformanceMonitor.CoversWallpaper("NormalWindow", true, new Rectangle(-8, -8, 1936, 1096), monitor));
        Assert.False(PerformanceMonitor.CoversWallpaper("WorkerW", false, panorama, monitor));
    }
}

public class ResourceProcessSamplerTests
{
    [Fact]
    public void SelectionFollowsTheRootAndRendererTreesOnly()
    {
        AudioProcess[] processes =
        [
            new(11, 10, "WallpaperMusic"), new(21, 20, "renderer"), new(22, 21, "renderer"), new(99, 900, "wallpaper64"),
            // A parent loop from reused ids must not hang the walk.
            new(30, 31, "loop"), new(31, 30, "loop")
        ];

        // The renderer root is listed twice and comes back once. 99 hangs under another parent,
        // and 30 and 31 point at each other without reaching 10 or 20.
        var selected = ResourceProcessSampler.SelectProcesses(10, [20, 20], processes);

        Assert.Equal([10, 11, 20, 21, 22], selected.Order());
    }

    [Fact]
    public void TotalsAreUnknownWhenAnyPrivateValueIsMissing()
    {
        ResourceProcessSample[] samples =
        [
            new(10, "Client", "Client", 1, 0, 32 * 1024 * 1024, 128 * 1024 * 1024) { CpuPercent = 1.2 },
            new(20, "Renderer", "Renderer", 1, 0, 16 * 1024 * 1024, 128 * 1024 * 1024) { CpuPercent = 2 }
        ];

        // 32 MB and 16 MB of private memory add to 48 MB, and 1.2 and 2 percent add to 3.2,
        // printed with a comma.
        Assert.Equal(48 * 1024 * 1024, ResourceProcessSampler.PrivateTotal(samples));
        Assert.Equal("48 MB", ResourceProcessSampler.MemoryLabel(samples));
        Assert.Equal("CPU 3,2 %", ResourceProcessSampler.CpuLabel(samples));
        var unknown = new[] { samples[0] with { PrivateWorkingSetBytes = null, CpuPercent = null } };
        Assert.Null(ResourceProcessSampler.PrivateTotal(unknown));
        Assert.Equal("nicht messbar", ResourceProcessSampler.MemoryLabel(unknown));
        Assert.Equal("CPU wird gemessen …", ResourceProcessSampler.CpuLabel(unknown));
    }

    [Fact]
    public void ReadSamplesALiveProcessIntoItsGroup()
    {
        var id = Environment.ProcessId;
        // The test process is read as its own root, so it lands in Client.
        var sample = ResourceProcessSampler.Read(id, id, [], []);
        Assert.NotNull(sample);
        Assert.Equal("Client", sample.Group);
        Assert.True(sample.TotalWorkingSetBytes > 0);

        // Its parent 8 has parent 7, the renderer root, so it lands in Renderer. With no such link
        // it lands in the helper group, and an id with no live process gives null.
        var child = ResourceProcessSampler.Read(id, 1, [7], [new AudioProcess(id, 8, "test"), new AudioProcess(8, 7, "renderer")]);
        Assert.Equal("Renderer", child?.Group);
        Assert.Equal("Hilfsprozesse", ResourceProcessSampler.Read(id, 1, [], [])?.Group);
        Assert.Null(ResourceProcessSampler.Read(int.MaxValue, id, [], []));
    }
}
