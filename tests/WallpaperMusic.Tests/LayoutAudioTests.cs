/*
 * Tests three things: how DesktopLayout picks and merges display rectangles, how
 * AudioCaptureService.Analyze reduces a block of samples to a level, band values and a wave, and
 * how AudioSourcePolicy chooses which process to listen to. Displays are given as name, bounds and
 * a primary flag, and processes as id, parent id and name.
 */
using Xunit;
using Rectangle = System.Drawing.Rectangle;

namespace WallpaperMusic.Tests;

public class DesktopLayoutTests
{
    static readonly DesktopDisplay[] Displays =
    [
        new("left", new Rectangle(-1920, 8, 1920, 1080), false),
        new("center", new Rectangle(0, 0, 1920, 1080), true),
        new("right", new Rectangle(1920, -180, 2560, 1440), false)
    ];

    [Fact]
    public void PanoramaSpansAllDisplaysFromNegativeOrigins()
    {
        var layout = DesktopLayout.Create("all", Displays);

        // The union runs from the left edge -1920 to 1920 + 2560 = 4480, and from the right
        // display's top -180 to its bottom 1260, giving 6400 by 1440.
        Assert.Equal(new Rectangle(-1920, -180, 6400, 1440), layout.Bounds);
        var (x, y, width, height) = layout.RelativeBounds(Displays[1]);
        // Relative values divide by the union: (0 + 1920) / 6400 = .3 across and (0 + 180) / 1440
        // = .125 down, with 1920 / 6400 and 1080 / 1440 for the size.
        Assert.Equal(.3, x, 4);
        Assert.Equal(.125, y, 4);
        Assert.Equal(.3, width, 4);
        Assert.Equal(.75, height, 4);
    }

    [Fact]
    public void ANamedMonitorStandsAloneAndAnUnknownOneFallsBackToThePrimary()
    {
        Assert.Equal(Displays[2].Bounds, DesktopLayout.Create("right", Displays).Bounds);
        var fallback = DesktopLayout.Create("missing", Displays);
        Assert.Equal(Displays[1], Assert.Single(fallback.Displays));
    }

    [Fact]
    public void ZeroSizedDisplaysAreIgnoredAndNoneLeftIsAnError()
    {
        DesktopDisplay[] broken = [new("ghost", new Rectangle(0, 0, 0, 1080), true)];
        // The only display has zero width, so once it is dropped no display is left and Create
        // throws.
        Assert.Throws<InvalidOperationException>(() => DesktopLayout.Create("all", broken));
    }
}

public class AudioTests
{
    static float[] Tone(double frequency, double amplitude)
        => Enumerable.Range(0, 2048).Select(i => (float)(Math.Sin(2 * Math.PI * frequency * i / 48000) * amplitude)).ToArray();

    [Fact]
    public void ALowToneLandsInTheLowBands()
    {
        var frame = AudioCaptureService.Analyze(Tone(100, .6), 48000);

        Assert.True(frame.Level > .3);
        // The test reads bands past index 40 as the high end, so Analyze returns at least 41
        // bands.
        Assert.True(frame.Bands.Take(20).Max() > frame.Bands.Skip(40).Max());
    }

    [Fact]
    public void SilenceStaysFlat()
    {
        var frame = AudioCaptureService.Analyze(new float[2048], 48000);

        Assert.Equal(0, frame.Level);
        Assert.All(frame.Bands, band => Assert.Equal(0, band));
        Assert.All(frame.Wave, sample => Assert.Equal(0, sample));
    }

    [Fact]
    public void AQuietTrebleToneStillShows()
        => Assert.True(AudioCaptureService.Analyze(Tone(6000, .08), 48000).Bands.Skip(40).Max() >= .25f);

    static readonly AudioProcess[] Snapshot =
    [
        new(10, 1, "spotify"), new(11, 10, "spotify"), new(20, 1, "Discord"), new(30, 1, "ms-teams"), new(40, 1, "chrome")
    ];

    [Fact]
    public void AutomaticChoiceNeedsPlaybackAndTakesTheRootProcess()
    {
        // spotify appears twice, with 11 a child of 10. The name matches Spotify.exe regardless of
        // case and the ending, and the root 10 is returned. Nothing is chosen when the last flag
        // is false.
        Assert.Equal(10, AudioSourcePolicy.Select(Snapshot, "auto", "Spotify.exe", true)?.Id);
        Assert.Null(AudioSourcePolicy.Select(Snapshot, "auto", "Spotify.exe", false));
    }

    [Theory]
    [InlineData("Discord")]
    [InlineData("DiscordCanary")]
    [InlineData("ms-teams")]
    [InlineData("unknown")]
    public void CommunicationAndUnknownAppsAreRefused(string source)
    {
        Assert.Null(AudioSourcePolicy.Select(Snapshot, "auto", source, true));
        Assert.Null(AudioSourcePolicy.Select(Snapshot, source, source, true));
    }

    [Fact]
    public void AnExplicitSourceWinsAndABrowserCounts()
    {
        Assert.Equal(10, AudioSourcePolicy.Select(Snapshot, "spotify", "Discord", true)?.Id);
        Assert.Equal(40, AudioSourcePolicy.Select(Snapshot, "auto", "Chrome", true)?.Id);
    }
}
