/*
 * Holds the snapshot of the current track and the visualizer settings. NowPlaying stores a
 * position sampled at SampleTime and projects it forward to find the active lyric line.
 * PerformanceSettings cleans up stored values, applies named presets and picks the frame rate from
 * the playback, audio-level and fullscreen state. VisualizerSettings owns one PerformanceSettings,
 * one KineticSettings and one CursorSettings instance, and AudioFrame carries the band, wave and
 * level values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;

namespace WallpaperMusic;

/// <summary>
/// Seconds is the start time of the line. Words defaults to an empty array, so a line built without
/// words still has a usable list.
/// </summary>
public sealed record LyricLine(double Seconds, string Text) {
    public IReadOnlyList<LyricWord> Words { get; init; } = Array.Empty<LyricWord>();
}

public sealed record NowPlaying(
    string Key,
    string Title,
    string Artist,
    string Album,
    double Duration,
    double Position,
    bool Playing,
    DateTimeOffset SampleTime,
    BitmapImage? Cover,
    string CoverData,
    IReadOnlyList<LyricLine> Lyrics,
    string PlainLyrics,
    string LyricsStatus)
{
    public string SourceApp { get; init; } = "";
    /// <summary>
    /// A Lyrics list that has entries but only blank text counts as no lyrics unless PlainLyrics
    /// has content.
    /// </summary>
    public bool HasLyrics => Lyrics.Any(line => !string.IsNullOrWhiteSpace(line.Text)) || !string.IsNullOrWhiteSpace(PlainLyrics);
    /// <summary>
    /// Timed entries take precedence, so a non-empty Lyrics list reports "Synchronisiert" even when
    /// only PlainLyrics has text.
    /// </summary>
    public string VisibleLyricsStatus => !HasLyrics ? "" : Lyrics.Count > 0 ? "Synchronisiert" : "Liedtext ohne Zeitmarken";
    /// <summary>
    /// When playing, the time elapsed since SampleTime is added to Position. For example, 10 s
    /// sampled 2.5 s ago gives 12.5 s. The result is clamped to Duration, and a Duration of 0
    /// leaves the upper end open.
    /// </summary>
    public double CurrentPosition => Math.Clamp(Position + (Playing ? (DateTimeOffset.UtcNow - SampleTime).TotalSeconds : 0), 0, Duration > 0 ? Duration : double.MaxValue);

    public int LineIndex(double offset = 0)
    {
        var target = CurrentPosition + offset;
        var index = -1;
        // The scan expects Lyrics sorted by ascending Seconds and stops at the first line that
        // starts after the target. With lines at 0, 5 and 9 s and a target of 7 s, it returns 1.
        // It returns -1 before the first line or when Lyrics is empty.
        for (var i = 0; i < Lyrics.Count && Lyrics[i].Seconds <= target; i++) index = i;
        return index;
    }

    /// <summary>
    /// SampleTime is taken once, at static initialization. This does not matter because Playing is
    /// false, so no time is added.
    /// </summary>
    public static NowPlaying Empty { get; } = new("", "", "", "", 0, 0, false, DateTimeOffset.UtcNow, null, "", Array.Empty<LyricLine>(), "", "Warte auf einen Song …");
}

public sealed class PerformanceSettings
{
    public string Renderer { get; set; } = "gpu";          // gpu | cpu
    public string Profile { get; set; } = "custom";        // eco | balanced | quality | custom
    public string Quality { get; set; } = "balanced";      // low | balanced | high
    public double RenderScale { get; set; } = 1.0;
    public int TextureLimit { get; set; } = 4096;
    public bool ReduceWhenIdle { get; set; } = true;
    public bool PauseFullscreen { get; set; }

    /// <summary>
    /// Unknown strings fall back to defaults, a non-finite RenderScale becomes 1 and other scales
    /// are clamped to 0.5–1. An unlisted TextureLimit becomes 2048, which differs from the 4096
    /// initializer. ReduceWhenIdle and PauseFullscreen are left unchanged.
    /// </summary>
    public void Normalize()
    {
        Renderer = Renderer is "gpu" or "cpu" ? Renderer : "gpu";
        Profile = Profile is "eco" or "balanced" or "quality" or "custom" ? Profile : "custom";
        Quality = Quality is "low" or "balanced" or "high" ? Quality : "balanced";
        RenderScale = double.IsFinite(RenderScale) ? Math.Clamp(RenderScale, .5, 1) : 1;
        TextureLimit = TextureLimit is 1024 or 2048 or 4096 ? TextureLimit : 2048;
    }

    /// <summary>
    /// Any profile other than "eco" or "quality", including "custom", is rewritten to "balanced".
    /// Renderer and PauseFullscreen are not touched.
    /// </summary>
    public static void ApplyPreset(VisualizerSettings settings, string profile)
    {
        var p = settings.Performance;
        p.Profile = profile;
        p.ReduceWhenIdle = true;
        switch (profile)
        {
            case "eco":
                settings.FramesPerSecond = 20;
                p.Quality = "low";
                p.RenderScale = .65;
                p.TextureLimit = 1024;
                break;
            case "quality":
                settings.FramesPerSecond = 60;
                p.Quality = "high";
                p.RenderScale = 1;
                p.TextureLimit = 4096;
                break;
            default:
                p.Profile = "balanced";
                settings.FramesPerSecond = 30;
                p.Quality = "balanced";
                p.RenderScale = .85;
                p.TextureLimit = 2048;
                break;
        }
    }

    /// <summary>
    /// The "cpu" renderer adds --disable-gpu to the fixed throttling switch.
    /// </summary>
    public string BrowserArguments => "--disable-background-timer-throttling" + (Renderer == "cpu" ? " --disable-gpu" : "");

    internal static int EffectiveFps(int selected, bool reduceIdle, bool playing, float level, bool fullscreen, bool pauseFullscreen)
    {
        // The checks run in priority order: fullscreen pause gives 1 fps, then idle silence gives
        // 5 fps. Otherwise the selected rate is clamped, so 10 becomes 15 and 144 becomes 120.
        if (pauseFullscreen && fullscreen) return 1;
        if (reduceIdle && !playing && level < 0.001) return 5;
        return Math.Clamp(selected, 15, 120);
    }
}

public sealed class VisualizerSettings
{
    public int SchemaVersion { get; set; }
    public bool Paused { get; set; }
    public double LyricsOffset { get; set; }
    /// <summary>
    /// MemberwiseClone is shallow, so the copy shares its Kinetic, Performance and Mouse objects
    /// with the original. Choosing "Kinetic" keeps the previous Style value.
    /// </summary>
    public VisualizerSettings WithStyle(string style) { var copy = (VisualizerSettings)MemberwiseClone(); copy.SceneMode = style == "Kinetic" ? "kinetic" : "classic"; if (style != "Kinetic") copy.Style = style; return copy; }
    public string AccentHex { get; set; } = "#9B7BFF";
    public string Style { get; set; } = "Halo";
    public string SceneMode { get; set; } = "classic";
    public KineticSettings Kinetic { get; set; } = new();
    public double Opacity { get; set; } = .82;
    public int Sensitivity { get; set; } = 150;
    public string AudioSource { get; set; } = "auto";
    public PerformanceSettings Performance { get; set; } = new();
    public bool AutoCheckUpdates { get; set; } = true;
    public string LastNotifiedUpdate { get; set; } = "";
    public string BackgroundImage { get; set; } = "";
    public string BackgroundFit { get; set; } = "cover";
    public CursorSettings Mouse { get; set; } = new();
    public double Motion { get; set; } = 0.55;
    public double Dim { get; set; } = .25;
    public bool Enabled { get; set; } = true;
    public int FramesPerSecond { get; set; } = 30;
    public double Size { get; set; } = .27;
    public double PositionX { get; set; } = .5;
    public double PositionY { get; set; } = .44;
    public double Glow { get; set; } = .7;
    public double Smoothing { get; set; } = .65;
    public bool ScreenGlow { get; set; } = true;
    public bool ShowClock { get; set; } = true;
    public string CenterImage { get; set; } = "";
    public string Monitor { get; set; } = "primary";
    public bool AutoCover { get; set; } = true;
    public bool ShowLyrics { get; set; } = true;
    public double LyricsX { get; set; } = .08;
    public double LyricsY { get; set; } = .34;
    public double LyricsSize { get; set; } = .045;
    public double LyricsWidth { get; set; } = .32;
    public double LyricsHeight { get; set; } = .42;
    public bool ShowTrackInfo { get; set; } = true;
    public double TrackX { get; set; } = .08;
    public double TrackY { get; set; } = .84;
    public double TrackSize { get; set; } = .023;
    public double ClockX { get; set; } = .88;
    public double ClockY { get; set; } = .055;
    public double ClockSize { get; set; } = .037;
    public bool SymmetricSpectrum { get; set; } = true;
    public bool BalancedSpectrum { get; set; } = true;
}

/// <summary>
/// The arrays are held by reference, and record equality compares those references, not their
/// contents.
/// </summary>
public sealed record AudioFrame(float[] Bands, float[] Wave, float Level);
