/*
 * Defines lyric timing records and kinetic text settings, and turns a playback position into the
 * line and word to show with its progress. Sample finds the last line already started and works
 * out when that line ends. It then picks the active word from per-word timestamps or by splitting
 * the line's time by word length.
 */
namespace WallpaperMusic;

public sealed record LyricWord(double Seconds, string Text);

public sealed class KineticSettings
{
    public double X { get; set; } = .5;
    public double Y { get; set; } = .47;
    public double Size { get; set; } = .26;
    public double Width { get; set; } = .64;
    public double Depth { get; set; } = .65;
    public double Motion { get; set; } = .7;
    public string ColorHex { get; set; } = "#FFE6A5";
    public bool Symbols { get; set; } = true;
    public bool Panels { get; set; } = true;
    public bool WordByWord { get; set; } = true;
    public bool CoverBackground { get; set; } = true;

    public void Normalize()
    {
        // Non-finite values get the fallback, and finite ones are clamped, so a Size of .5 becomes
        // .38.
        double Limit(double value, double min, double max, double fallback)
            => double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
        X = Limit(X, .05, .95, .5);
        Y = Limit(Y, .1, .9, .47);
        Size = Limit(Size, .1, .38, .26);
        Width = Limit(Width, .25, .95, .64);
        Depth = Limit(Depth, 0, 1, .65);
        Motion = Limit(Motion, 0, 1, .7);
        if (!CursorSettings.ValidColor(ColorHex)) ColorHex = "#FFE6A5";
    }
}

public sealed record KineticFrame(int Line, int Word, IReadOnlyList<string> Words, double Start, double End, double Progress, bool Exact);

public static class KineticTimeline
{
    public static KineticFrame? Sample(IReadOnlyList<LyricLine> lines, double position, double duration = 0, bool wordByWord = true)
    {
        var index = -1;
        // The scan stops at the first line later than position, so with time-ordered lines it
        // picks the last one already started.
        for (var item = 0; item < lines.Count && lines[item].Seconds <= position; item++) index = item;
        if (index < 0 || string.IsNullOrWhiteSpace(lines[index].Text)) return null;
        var line = lines[index];
        var timed = line.Words?.Where(word => !string.IsNullOrWhiteSpace(word.Text)).ToArray() ?? Array.Empty<LyricWord>();
        var words = timed.Length == 0 ? line.Text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries) : timed.Select(word => word.Text.Trim()).ToArray();
        if (words.Length == 0) return null;
        // The next line's start bounds this line; for the last line a longer duration is used,
        // otherwise there is no bound.
        var next = index + 1 < lines.Count ? lines[index + 1].Seconds : duration > line.Seconds ? duration : double.PositiveInfinity;
        // Timed lines end two seconds after their last word; untimed ones get .85 s per word
        // within 2.5..12, so 4 words give 3.4 s.
        var lineEnd = timed.Length != 0 ? timed[^1].Seconds + 2 : line.Seconds + Math.Clamp(words.Length * .85, 2.5, 12);
        // Whole-line mode holds the line until the next start whenever that is finite.
        var end = !wordByWord && double.IsFinite(next) ? next : Math.Min(next, lineEnd);
        if (end <= line.Seconds || position >= end) return null;
        var activeWord = 0;
        var wordStart = line.Seconds;
        var wordEnd = end;
        if (wordByWord && timed.Length != 0)
        {
            activeWord = -1;
            for (var item = 0; item < timed.Length && timed[item].Seconds <= position; item++) activeWord = item;
            if (activeWord < 0) return null;
            wordStart = timed[activeWord].Seconds;
            wordEnd = activeWord + 1 < timed.Length ? Math.Min(end, timed[activeWord + 1].Seconds) : end;
        }
        else if (wordByWord)
        {
            // Untimed words share the span by rune count clamped to 2..10, so for "a hello" over 7
            // s, "a" takes 0..2 s.
            var weights = words.Select(word => Math.Clamp(word.EnumerateRunes().Count(), 2, 10)).ToArray();
            var total = weights.Sum();
            var elapsedWeight = 0;
            for (var item = 0; item < words.Length; item++)
            {
                var nextEnd = line.Seconds + (end - line.Seconds) * (elapsedWeight + weights[item]) / total;
                // The last word is taken even when position is not below its computed end, so some
                // word is always picked.
                if (position < nextEnd || item == words.Length - 1)
                {
                    activeWord = item;
                    wordStart = line.Seconds + (end - line.Seconds) * elapsedWeight / total;
                    wordEnd = nextEnd;
                    break;
                }
                elapsedWeight += weights[item];
            }
        }
        if (!wordByWord) words = [line.Text];
        // The span is at least .001 s, so progress never divides by zero.
        var progress = Math.Clamp((position - wordStart) / Math.Max(.001, wordEnd - wordStart), 0, 1);
        return new(index, wordByWord ? activeWord : 0, words, wordStart, wordEnd, progress, timed.Length != 0);
    }
}
