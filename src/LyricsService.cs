using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WallpaperMusic;

public sealed record LyricsResult(IReadOnlyList<LyricLine> Lines, string Plain, string Source);

/// <summary>
/// The search dialog's list shows ToString, so it carries everything needed to pick a version.
/// </summary>
public sealed record LyricCandidate(long Id, string Title, string Artist, string Album, double Duration, LyricsResult Result)
{
    public override string ToString() => string.Join(" · ", new[]
    {
        Title, Artist, Album, TimeSpan.FromSeconds(Math.Max(0, Duration)).ToString(Duration >= 3600 ? @"h\:mm\:ss" : @"m\:ss"),
        Result.Lines.Count > 0 ? "synchronisiert" : string.IsNullOrWhiteSpace(Result.Plain) ? "ohne Text" : "ohne Zeitmarken"
    }.Where(part => !string.IsNullOrWhiteSpace(part)));
}

/// <summary>
/// Finds lyrics on LRCLIB and reads LRC and text files. Everything here works without Windows.
/// </summary>
public sealed class LyricsService : IDisposable
{
    /// <summary>
    /// Below this score a search hit is more likely another song or version than this one.
    /// </summary>
    internal const double AutomaticMatch = .75;
    static readonly Regex Stamp = new(@"^\[(\d+):(\d{1,2}(?:[.:]\d{1,3})?)\]");
    static readonly Regex WordStamp = new(@"<(\d+):(\d{1,2}(?:[.:]\d{1,3})?)>([^<]*)");
    static readonly Regex TitleNoise = new(@"\s*[\(\[][^\)\]]*\b(official|video|audio|lyrics?|visuali[sz]er|hd|hq|4k|mv)\b[^\)\]]*[\)\]]|\s+[-|–]\s*(official\s+)?(music\s+)?(video|audio|lyric\s+video|lyrics)\s*$", RegexOptions.IgnoreCase);
    static readonly Regex ArtistNoise = new(@"\s*-\s*topic\s*$|\s*vevo\s*$|\s+official\s*$", RegexOptions.IgnoreCase);
    static readonly string[] VersionMarkers = ["live", "remix", "acoustic", "akustik", "instrumental", "karaoke", "cover", "demo", "unplugged", "sped up", "slowed", "nightcore"];
    readonly HttpClient _http;

    public LyricsService(HttpMessageHandler? handler = null)
    {
        _http = new HttpClient(handler ?? new HttpClientHandler()) { Timeout = TimeSpan.FromSeconds(15) };
        // LRCLIB asks every client to name itself.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("WallpaperMusic/" + UpdateProtocol.VersionText);
    }

    /// <summary>
    /// Every LRCLIB hit for the song, the best match for title, artist and duration first. A failed
    /// request throws, so it is never mistaken for "no lyrics".
    /// </summary>
    public async Task<IReadOnlyList<LyricCandidate>> SearchAsync(string title, string artist, double duration, CancellationToken token)
    {
        var query = "track_name=" + Uri.EscapeDataString(title) + (string.IsNullOrWhiteSpace(artist) ? "" : "&artist_name=" + Uri.EscapeDataString(artist));
        var hits = await _http.GetFromJsonAsync<LrclibHit[]>("https://lrclib.net/api/search?" + query, token) ?? [];
        return hits
            .Select(hit => new LyricCandidate(hit.Id, hit.TrackName ?? "", hit.ArtistName ?? "", hit.AlbumName ?? "", hit.Duration,
                new LyricsResult(string.IsNullOrWhiteSpace(hit.SyncedLyrics) ? [] : ParseLrc(hit.SyncedLyrics), hit.PlainLyrics ?? "", "LRCLIB")))
            .OrderByDescending(candidate => MatchScore(candidate, title, artist, duration))
            .ToArray();
    }

    /// <summary>
    /// The lyrics of the best hit with text, or null when no hit is close enough.
    /// </summary>
    public async Task<LyricsResult?> FindAsync(string title, string artist, double duration, CancellationToken token)
    {
        var candidates = await SearchAsync(CleanTitle(title), CleanArtist(artist), duration, token);
        return candidates.FirstOrDefault(candidate => (candidate.Result.Lines.Count > 0 || !string.IsNullOrWhiteSpace(candidate.Result.Plain))
            && MatchScore(candidate, title, artist, duration) >= AutomaticMatch)?.Result;
    }

    sealed record LrclibHit(long Id, string? TrackName, string? ArtistName, string? AlbumName, double Duration, string? PlainLyrics, string? SyncedLyrics);

    public static IReadOnlyList<LyricLine> ParseLrc(string text)
    {
        var lines = new List<LyricLine>();
        foreach (var raw in text.Split('\n'))
        {
            var rest = raw.Trim();
            var stamps = new List<double>();
            // Tags such as [ar:…] never match, so their lines add nothing.
            for (var match = Stamp.Match(rest); match.Success; match = Stamp.Match(rest))
            {
                stamps.Add(Seconds(match.Groups[1].Value, match.Groups[2].Value));
                rest = rest[match.Length..].TrimStart();
            }
            if (stamps.Count == 0) continue;
            var words = WordStamp.Matches(rest)
                .Select(match => new LyricWord(Seconds(match.Groups[1].Value, match.Groups[2].Value), match.Groups[3].Value.Trim()))
                .Where(word => word.Text.Length > 0)
                .ToList();
            // Text before the first word stamp is sung from the start of the line.
            if (words.Count > 0 && rest.IndexOf('<') is > 0 and var first && rest[..first].Trim() is { Length: > 0 } lead)
                words.Insert(0, new LyricWord(stamps[0], lead));
            var lineText = words.Count == 0 ? rest : string.Join(" ", words.Select(word => word.Text));
            // A line sung again at another time keeps its word timing relative to its own start.
            foreach (var stamp in stamps)
                lines.Add(new LyricLine(stamp, lineText) { Words = words.Select(word => word with { Seconds = word.Seconds + stamp - stamps[0] }).ToArray() });
        }
        return lines.OrderBy(line => line.Seconds).ToArray();
    }

    static double Seconds(string minutes, string seconds)
        => int.Parse(minutes, CultureInfo.InvariantCulture) * 60 + double.Parse(seconds.Replace(':', '.'), CultureInfo.InvariantCulture);

    public static string CleanTitle(string title) => Tidy(TitleNoise.Replace(title, ""));

    public static string CleanArtist(string artist) => Tidy(ArtistNoise.Replace(artist, ""));

    static string Tidy(string text) => Regex.Replace(text, @"\s+", " ").Trim().TrimEnd('-', '|', '–').Trim();

    /// <summary>
    /// 0 to 1: four tenths from the title and three tenths each from the artist and the duration,
    /// so a recording of another length misses AutomaticMatch even with the same title. A
    /// version marker such as "Live" on one side only gives 0, as its lyrics or timing differ.
    /// </summary>
    public static double MatchScore(LyricCandidate candidate, string title, string artist, double duration)
    {
        string candidateTitle = Simplify(CleanTitle(candidate.Title)), wantedTitle = Simplify(CleanTitle(title));
        if (VersionMarkers.Any(marker => Contains(candidateTitle, marker) != Contains(wantedTitle, marker))) return 0;
        string candidateArtist = Simplify(CleanArtist(candidate.Artist)), wantedArtist = Simplify(CleanArtist(artist));
        // Featured artists are often listed on one side only, so containment counts as a match.
        var artistScore = wantedArtist.Length == 0 ? .5
            : candidateArtist.Length > 0 && (candidateArtist.Contains(wantedArtist) || wantedArtist.Contains(candidateArtist)) ? 1
            : Similarity(candidateArtist, wantedArtist);
        // Up to 2 s apart counts as the same recording; 12 s or more as a different one.
        var durationScore = duration <= 0 || candidate.Duration <= 0 ? .5 : Math.Clamp(1 - (Math.Abs(candidate.Duration - duration) - 2) / 10, 0, 1);
        return .4 * Similarity(candidateTitle, wantedTitle) + .3 * artistScore + .3 * durationScore;
    }

    static bool Contains(string text, string word) => Regex.IsMatch(text, $@"\b{word}\b");

    static string Simplify(string text)
    {
        var letters = text.Normalize(NormalizationForm.FormD).ToLowerInvariant()
            .Where(letter => CharUnicodeInfo.GetUnicodeCategory(letter) != UnicodeCategory.NonSpacingMark)
            .Select(letter => char.IsLetterOrDigit(letter) ? letter : ' ');
        return Regex.Replace(new string(letters.ToArray()), @"\s+", " ").Trim();
    }

    /// <summary>
    /// 1 minus the edit distance over the longer length: "hello" and "hallo" give .8.
    /// </summary>
    static double Similarity(string a, string b)
    {
        if (a.Length == 0 || b.Length == 0) return a == b ? 1 : 0;
        var previous = Enumerable.Range(0, b.Length + 1).ToArray();
        for (var i = 1; i <= a.Length; i++)
        {
            var current = new int[b.Length + 1];
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
                current[j] = Math.Min(Math.Min(current[j - 1], previous[j]) + 1, previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            previous = current;
        }
        return 1 - (double)previous[b.Length] / Math.Max(a.Length, b.Length);
    }

    /// <summary>
    /// Reads an imported .lrc or .txt file; an .lrc file without timestamps counts as plain text.
    /// </summary>
    public static LyricsResult ReadFile(string path)
    {
        var text = File.ReadAllText(path).Replace("\r", "");
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".lrc" or ".txt")) throw new InvalidOperationException("Bitte eine LRC- oder TXT-Datei wählen.");
        var lines = extension == ".lrc" ? ParseLrc(text) : [];
        return new(lines, lines.Count > 0 ? "" : text.Trim(), "Eigener Liedtext");
    }

    /// <summary>
    /// The user's own lyrics, kept per song in folder under a hash of the cleaned artist and
    /// title, so they come back whichever app plays the song.
    /// </summary>
    public static void StoreOwn(string folder, string title, string artist, LyricsResult lyrics)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(OwnPath(folder, title, artist), JsonSerializer.Serialize(lyrics));
    }

    public static LyricsResult? LoadOwn(string folder, string title, string artist)
    {
        var path = OwnPath(folder, title, artist);
        try { return File.Exists(path) ? JsonSerializer.Deserialize<LyricsResult>(File.ReadAllText(path)) : null; }
        catch (JsonException) { return null; }
    }

    static string OwnPath(string folder, string title, string artist)
    {
        var song = Simplify(CleanArtist(artist)) + "\n" + Simplify(CleanTitle(title));
        return Path.Combine(folder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(song)))[..32].ToLowerInvariant() + ".json");
    }

    public void Dispose() => _http.Dispose();
}
