/*
 * Tests LyricsService: parsing LRC text with line and word stamps, cleaning video-site titles and
 * artist names, scoring and searching candidates, reading imported files and storing a user's own
 * lyrics in a folder. HTTP goes through TestHandler, which returns a fixed response and records
 * each request, so no network is used.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

namespace WallpaperMusic.Tests;

public class LyricsTests
{
    [Fact]
    public void LrcGivesOneSortedLinePerTimestamp()
    {
        // The metadata tag and the line without a stamp are dropped, and a line with two stamps
        // becomes two lines. The empty text at 12 s is kept, and the result is sorted by time.
        var lines = LyricsService.ParseLrc("[ar:Artist]\r\n[00:06.00]Später\n[00:00.00]Anfang\n[00:02.50][00:09.10]Zweimal\n[00:12.00]\nohne Zeit");

        Assert.Equal([0, 2.5, 6, 9.1, 12], lines.Select(line => line.Seconds));
        Assert.Equal(["Anfang", "Zweimal", "Später", "Zweimal", ""], lines.Select(line => line.Text));
    }

    [Fact]
    public void WordStampsDriveTheKineticTimeline()
    {
        var lines = LyricsService.ParseLrc("[00:10.00]Ich <00:11.00>sehe <00:12.50>dich\n[01:00.00][01:30.00]<01:00.00>Noch <01:01.00>mal");

        Assert.Equal("Ich sehe dich", lines[0].Text);
        Assert.Equal([10, 11, 12.5], lines[0].Words.Select(word => word.Seconds));
        var frame = KineticTimeline.Sample(lines, 11.2)!;
        Assert.Equal("sehe", frame.Words[frame.Word]);
        // The repeated line keeps its word timing relative to its own start.
        Assert.Equal([90, 91], lines[2].Words.Select(word => word.Seconds));
        // At 91.5 s the copy at 90 s is current, and its second word started at 91.
        Assert.Equal(1, KineticTimeline.Sample(lines, 91.5)?.Word);
    }

    [Fact]
    public void CleaningDropsWhatVideoSitesAdd()
    {
        Assert.Equal("Example", LyricsService.CleanTitle("Example (Official Video)"));
        Assert.Equal("Example", LyricsService.CleanTitle("Example - Official Music Video"));
        Assert.Equal("Example (Live)", LyricsService.CleanTitle("Example (Live) [Lyric Video]"));
        Assert.Equal("Artist", LyricsService.CleanArtist("Artist - Topic"));
        Assert.Equal("Artist", LyricsService.CleanArtist("ArtistVEVO"));
    }

    static LyricCandidate Candidate(string title = "Example", string artist = "Artist", double duration = 200)
        => new(1, title, artist, "Album", duration, new LyricsResult([], "Text", "Test"));

    [Fact]
    public void MatchScoreRewardsTheSameRecordingAndRefusesOtherVersions()
    {
        // The video suffix and a duration 1 s off still leave the score at .78 or more, while a
        // live or acoustic version on either side scores 0.
        Assert.True(LyricsService.MatchScore(Candidate(), "Example (Official Video)", "Artist", 201) >= .78);
        Assert.Equal(0, LyricsService.MatchScore(Candidate("Example (Live)"), "Example", "Artist", 200));
        Assert.Equal(0, LyricsService.MatchScore(Candidate(), "Example - Acoustic", "Artist", 200));
        // A duration 60 s away drops below the automatic threshold, and a different artist lowers
        // the score.
        Assert.True(LyricsService.MatchScore(Candidate(duration: 260), "Example", "Artist", 200) < LyricsService.AutomaticMatch);
        Assert.True(LyricsService.MatchScore(Candidate(artist: "Someone Else"), "Example", "Artist", 200) < LyricsService.MatchScore(Candidate(), "Example", "Artist", 200));
    }

    /// <summary>
    /// Two hits in reverse order of fit: a live recording without synced lyrics, then the matching
    /// studio version with synced lyrics.
    /// </summary>
    const string Hits = """
        [{"id":7,"trackName":"Example (Live)","artistName":"Artist","albumName":"Tour","duration":230,"plainLyrics":"Live","syncedLyrics":null},
         {"id":8,"trackName":"Example","artistName":"Artist","albumName":"Album","duration":200.4,"plainLyrics":"Eins\nZwei","syncedLyrics":"[00:01.00]Eins\n[00:02.00]Zwei"}]
        """;

    [Fact]
    public async Task SearchBuildsCandidatesWithTheBestMatchFirst()
    {
        var handler = new TestHandler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Hits, Encoding.UTF8, "application/json") });
        using var service = new LyricsService(handler);

        var candidates = await service.SearchAsync("Example", "Artist", 200, CancellationToken.None);

        // The studio hit scores higher and comes first. Its 200.4 s prints as 3:20, and its synced
        // text yields two lines.
        Assert.Equal([8, 7], candidates.Select(candidate => candidate.Id));
        Assert.Equal(2, candidates[0].Result.Lines.Count);
        Assert.Equal("Example · Artist · Album · 3:20 · synchronisiert", candidates[0].ToString());
        var query = handler.Requests[0].RequestUri!;
        Assert.Equal("lrclib.net", query.Host);
        Assert.Contains("track_name=Example&artist_name=Artist", query.Query);
        Assert.Contains("WallpaperMusic", handler.Requests[0].Headers.UserAgent.ToString());
        // FindAsync accepts the video-site title and the Topic artist and returns the best hit's
        // lyrics. At 300 s no hit is close enough, so it returns null.
        Assert.Equal(2, (await service.FindAsync("Example (Official Video)", "Artist - Topic", 200, CancellationToken.None))?.Lines.Count);
        Assert.Null(await service.FindAsync("Example", "Artist", 300, CancellationToken.None));
    }

    [Fact]
    public async Task AFailedSearchIsAnErrorNotAnEmptyResult()
    {
        using var service = new LyricsService(TestHandler.Status(HttpStatusCode.InternalServerError));
        await Assert.ThrowsAsync<HttpRequestException>(() => service.SearchAsync("Example", "", 0, CancellationToken.None));
    }

    [Fact]
    public void ImportedFilesAreReadByTheirKind()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "song.lrc"), "[00:01.00]Eins\r\n[00:02.00]Zwei");
        File.WriteAllText(Path.Combine(folder, "plain.lrc"), "Eins\nZwei\n");
        File.WriteAllText(Path.Combine(folder, "song.txt"), "[00:01.00]bleibt Text");

        Assert.Equal(["Eins", "Zwei"], LyricsService.ReadFile(Path.Combine(folder, "song.lrc")).Lines.Select(line => line.Text));
        var plain = LyricsService.ReadFile(Path.Combine(folder, "plain.lrc"));
        // An .lrc file without stamps yields no timed lines, and its text, minus the trailing
        // newline, becomes the plain lyrics. A .txt file is not parsed, so its stamp stays in the
        // text.
        Assert.Equal((0, "Eins\nZwei"), (plain.Lines.Count, plain.Plain));
        Assert.Equal("[00:01.00]bleibt Text", LyricsService.ReadFile(Path.Combine(folder, "song.txt")).Plain);
        File.WriteAllText(Path.Combine(folder, "song.srt"), "1");
        // An .srt file is rejected with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => LyricsService.ReadFile(Path.Combine(folder, "song.srt")));
    }

    [Fact]
    public void OwnLyricsComeBackForTheSameSongOnly()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var lyrics = LyricsService.ParseLrc("[00:01.00]Eins <00:01.50>zwei");
        LyricsService.StoreOwn(folder, "Example (Official Video)", "Artist", new LyricsResult(lyrics, "", "Eigener Liedtext"));

        // The stored lyrics are found again from the plain title and the Topic form of the artist,
        // and word stamps survive the round trip.
        var loaded = LyricsService.LoadOwn(folder, "Example", "Artist - Topic");

        Assert.Equal([1.5], loaded?.Lines[0].Words.Skip(1).Select(word => word.Seconds));
        Assert.Null(LyricsService.LoadOwn(folder, "Other", "Artist"));
    }
}
