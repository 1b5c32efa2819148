/*
 * Checks how KineticTimeline.Sample turns lyric lines and a playback time into the word to
 * highlight. It also checks how Normalize forces kinetic and cursor settings into range, and how
 * CursorIdleState decides when a still pointer hides. The timeline tests share one fixture: a line
 * at 10 s with its own word times, then two untimed lines at 20 s and 30 s.
 */
using Xunit;

namespace WallpaperMusic.Tests;

public class KineticTimelineTests
{
    /// <summary>
    /// Only the first line carries word stamps, so the other two exercise the character-weighted
    /// split and the whole-line mode.
    /// </summary>
    static readonly LyricLine[] Lines =
    [
        new(10, "Ich sehe dich") { Words = [new(10, "Ich"), new(11, "sehe"), new(12.5, "dich")] },
        new(20, "I remember"),
        new(30, "Letzte Zeile")
    ];

    [Fact]
    public void TimedWordsSwitchAtTheirTimesAndTheLineEndsTwoSecondsLater()
    {
        Assert.Null(KineticTimeline.Sample(Lines, 9.9));
        Assert.Equal(0, KineticTimeline.Sample(Lines, 10.99)?.Word);
        Assert.Equal(1, KineticTimeline.Sample(Lines, 11)?.Word);
        Assert.True(KineticTimeline.Sample(Lines, 14.4)?.Exact);
        // The last word starts at 12.5, so the line closes at 14.5 and a sample there returns
        // null.
        Assert.Null(KineticTimeline.Sample(Lines, 14.5));
    }

    [Fact]
    public void UntimedWordsShareTheLineByCharacters()
    {
        // "I" and "remember" weigh 2 and 8 over the line's 2.5 s.
        var first = KineticTimeline.Sample(Lines, 20.4);
        // Two of ten weight units of 2.5 s give the first word 0.5 s, so it ends at 20.5.
        Assert.Equal((0, 20.5), (first?.Word, first?.End));
        Assert.Equal(1, KineticTimeline.Sample(Lines, 20.5)?.Word);
        Assert.Null(KineticTimeline.Sample(Lines, 22.5));
    }

    [Fact]
    public void WholeLineModeLastsUntilTheNextLine()
    {
        var frame = KineticTimeline.Sample(Lines, 29.9, 0, false);
        Assert.Equal(["I remember"], frame?.Words);
        // The last line without a later one ends at the song's end.
        Assert.NotNull(KineticTimeline.Sample(Lines, 100, 200, false));
        // At exactly the song end the frame is gone, so that end is exclusive.
        Assert.Null(KineticTimeline.Sample(Lines, 200, 200, false));
    }

    [Fact]
    public void KineticNormalizeClampsAndRestoresTheColour()
    {
        var settings = new KineticSettings { X = 3, Size = double.NaN, Depth = -1, ColorHex = "gelb" };
        settings.Normalize();
        Assert.Equal((.95, .26, 0.0, "#FFE6A5"), (settings.X, settings.Size, settings.Depth, settings.ColorHex));
    }
}

public class CursorRuleTests
{
    [Fact]
    public void CursorNormalizeLimitsEveryValue()
    {
        var settings = new CursorSettings { HideAfterSeconds = double.NaN, HotspotX = 2, Size = 500, Shape = "invalid", ColorHex = "#FFF", OutlineHex = "#12345678" };
        settings.Normalize();
        Assert.Equal((5.0, 1.0, 128, "arrow", "#B992FF", "#FFFFFF"), (settings.HideAfterSeconds, settings.HotspotX, settings.Size, settings.Shape, settings.ColorHex, settings.OutlineHex));
    }

    [Fact]
    public void ThePointerHidesAfterStayingStillAndMovementRestartsTheTimer()
    {
        var idle = new CursorIdleState();
        Assert.False(idle.Update(-1920, 8, 1, true, 3));
        Assert.False(idle.Update(-1920, 8, 3.99, true, 3));
        // The first update at 1 s starts the timer, so with a 3 s delay the pointer hides at 4 s
        // but not at 3.99 s; moving one pixel at 9 s starts it again.
        Assert.True(idle.Update(-1920, 8, 4, true, 3));
        Assert.False(idle.Update(-1919, 8, 9, true, 3));
        // Disabled never hides, but the timer keeps running for when it is enabled.
        Assert.False(idle.Update(-1919, 8, 12, false, 3));
        Assert.True(idle.Update(-1919, 8, 12, true, 3));
        idle.Reset();
        Assert.False(idle.Update(-1919, 8, 20, true, 3));
    }
}
