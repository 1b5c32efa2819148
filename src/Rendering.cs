/*
 * Draws three kinds of WPF artwork: cursor bitmaps, animated lyric words, and an outline of the
 * monitor layout. CursorArtwork draws a built-in shape or a chosen picture on a 100-unit canvas
 * and scales it to the requested pixel size. Import copies a picture into an app-data folder under
 * a content-hash name. KineticArtwork paints the current lyric word, up to two earlier words and
 * an optional icon onto a caller's DrawingContext, using a timeline sampled at the media position
 * plus an offset. MonitorOverlay outlines each display when the layout holds two or more and
 * redraws whenever its layout is replaced.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WallpaperMusic;

public static class CursorArtwork
{
    /// <summary>
    /// Drawing uses a 100x100 unit space that the scale maps to size pixels, so size 32 gives a
    /// factor of 0.32 and the arrow tip at (10,8) lands at (3.2,2.56). The pixels argument
    /// overrides settings.Size, and any unknown shape falls through to the arrow. Both colours are
    /// parsed before the switch, even for the image shape.
    /// </summary>
    public static BitmapSource Render(CursorSettings settings, int? pixels = null)
    {
        int size = pixels ?? settings.Size;
        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
        {
            dc.PushTransform(new ScaleTransform(size / 100.0, size / 100.0));
            var fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(settings.ColorHex));
            var outline = new Pen(new SolidColorBrush((Color)ColorConverter.ConvertFromString(settings.OutlineHex)), 4) { LineJoin = PenLineJoin.Round };
            switch (settings.Shape)
            {
                case "image":
                    if (string.IsNullOrEmpty(settings.ImagePath)) throw new InvalidOperationException("Bitte zuerst ein Bild für den Mauszeiger auswählen.");
                    var image = new BitmapImage();
                    // OnLoad makes EndInit read the whole file, and DecodePixelWidth limits the
                    // decoded width to 256.
                    image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.DecodePixelWidth = 256; image.UriSource = new Uri(settings.ImagePath, UriKind.Absolute); image.EndInit(); image.Freeze();
                    // The picture is fitted into 96 units and centred, leaving at least 2 units on
                    // each side. For a 256x128 image, scale is min(0.375, 0.75) = 0.375, so it is
                    // drawn 96x48 at (2,26).
                    double scale = Math.Min(96 / image.Width, 96 / image.Height);
                    dc.DrawImage(image, new Rect((100 - image.Width * scale) / 2, (100 - image.Height * scale) / 2, image.Width * scale, image.Height * scale));
                    break;
                case "ring":
                    // The wide outline-coloured pen is drawn first and the narrower fill pen over
                    // it on the same circle, leaving a 4-unit outline on each side of an 8-unit
                    // band.
                    dc.DrawEllipse(null, new Pen(outline.Brush, 16), new Point(50, 50), 32, 32);
                    dc.DrawEllipse(null, new Pen(fill, 8), new Point(50, 50), 32, 32);
                    dc.DrawEllipse(fill, null, new Point(50, 50), 4, 4);
                    break;
                case "cross":
                    Geometry cross = Geometry.Parse("M 42,8 L 58,8 58,42 92,42 92,58 58,58 58,92 42,92 42,58 8,58 8,42 42,42 Z");
                    dc.DrawGeometry(fill, outline, cross);
                    break;
                case "dot":
                    dc.DrawEllipse(fill, outline, new Point(50, 50), 27, 27);
                    break;
                default:
                    Geometry arrow = Geometry.Parse("M 10,8 L 10,82 29,65 44,94 59,86 44,58 73,56 Z");
                    dc.DrawGeometry(fill, outline, arrow);
                    break;
            }
            // This Pop matches the scale transform pushed before the switch.
            dc.Pop();
        }

        // At 96 DPI one canvas unit of the scaled drawing equals one bitmap pixel.
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual); bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// The extension is checked first. The file is then decoded once through Render so a picture
    /// that fails to decode throws before anything is copied. Identical content always maps to the
    /// same file name, so importing it again reuses the existing copy.
    /// </summary>
    public static string Import(string source)
    {
        source = Path.GetFullPath(source);
        string extension = Path.GetExtension(source).ToLowerInvariant();
        if (extension is not (".png" or ".jpg" or ".jpeg" or ".bmp")) throw new InvalidOperationException("Bitte eine PNG-, JPG- oder BMP-Datei wählen.");
        Render(new CursorSettings { Shape = "image", ImagePath = source }); // validate image format.
        using FileStream stream = File.OpenRead(source);
        // The name comes from the first 16 hex characters of the SHA-256 of the file content.
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant()[..16];
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WallpaperMusic", "Cursors");
        Directory.CreateDirectory(folder);
        string destination = Path.Combine(folder, $"Cursor-{hash}{extension}");
        if (!File.Exists(destination)) File.Copy(source, destination);
        return destination;
    }
}

internal static class KineticArtwork
{
    /// <summary>
    /// Outside thumbnail mode nothing is drawn unless lyrics are enabled and a titled track is
    /// playing. Thumbnail mode uses a fixed layout and a one-word frame, so the preview does not
    /// depend on media. Option positions and sizes are fractions of w and h.
    /// </summary>
    public static void Draw(DrawingContext dc, double w, double h, VisualizerSettings settings, NowPlaying? media, double level, bool thumbnail = false)
    {
        if (!thumbnail && (!settings.ShowLyrics || media == null || string.IsNullOrEmpty(media.Title))) return;
        KineticSettings options = thumbnail ? new() { X = .5, Y = .5, Size = .48, Width = .85 } : settings.Kinetic;
        double localTime = (media?.CurrentPosition ?? 0) + settings.LyricsOffset;
        KineticFrame? frame = thumbnail ? new KineticFrame(1, 0, new[] { "Musik" }, 0, 1, .5, false) : KineticTimeline.Sample(media!.Lyrics, localTime, media.Duration, options.WordByWord);
        // On wide screens the line width is capped at 2.15 times the height. At 1920x1080 with
        // Width .85 it is min(1632, 2322) = 1632.
        double centerX = w * options.X, y = h * options.Y, size = h * options.Size, lineWidth = Math.Min(w * options.Width, h * 2.15);
        Color color = (Color)ColorConverter.ConvertFromString(options.ColorHex);
        // With no timed frame, the first non-blank line of plain lyrics is shown, but only when
        // the track has no timed lyrics.
        if (frame == null)
        {
            if (media?.Lyrics.Count == 0 && !string.IsNullOrWhiteSpace(media.PlainLyrics))
                Word(dc, media.PlainLyrics.Split('\n').FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? "", centerX, y, size * .65, lineWidth, color, options.Depth, 1, 0, false, 1);
            return;
        }
        // The entry ramps from 0 to 1 over 0.22 s after the frame starts, and reveal eases it out
        // cubically. At 0.11 s enter is .5 and reveal is .875.
        double enter = thumbnail ? 1 : Math.Clamp((localTime - frame.Start) / .22, 0, 1);
        double reveal = 1 - Math.Pow(1 - enter, 3);
        // The side flips with the parity of word plus line, so consecutive words lean opposite
        // ways.
        int side = (frame.Word + frame.Line) % 2 == 0 ? -1 : 1;
        // The angle is in radians. It starts at .185 times Motion and settles to .045 times Motion
        // as reveal reaches 1.
        double angle = side * (.045 + (1 - reveal) * .14) * options.Motion;
        string word = frame.Words[frame.Word], previous = frame.Words[Math.Max(0, frame.Word - 1)];
        // An icon comes from the current word, or else from the previous word.
        string? icon = options.Symbols ? Symbol(word) ?? (frame.Word > 0 ? Symbol(previous) : null) : null;

        // The opacity push comes after both early returns, so the Pop at the end always has a
        // matching push.
        dc.PushOpacity(settings.Opacity);
        if (frame.Word > 0) Word(dc, previous, centerX - size * .17, y - size * .96, size * .48, lineWidth * .85, color, options.Depth, .53, -side * .035 * options.Motion, false, 1);
        // The word two back is shown below only on even parity, so it appears on every other word.
        if (frame.Word > 1 && (frame.Word + frame.Line) % 2 == 0) Word(dc, frame.Words[frame.Word - 2], centerX + size * .12, y + size * .95, size * .43, lineWidth * .8, color, options.Depth, .32, -angle * .6, false, 1);
        // The current word slides in from the side and from below. It grows by sin(enter·π),
        // peaking at 1.11 times when enter is .5 and Motion is 1, plus a small boost from the
        // audio level. A panel is drawn when word plus line is divisible by three.
        Word(dc, word, centerX + side * (1 - reveal) * size * .3 * options.Motion, y + (1 - reveal) * size * .22 * options.Motion, size, icon == null ? lineWidth : lineWidth * .76, color, options.Depth, 1, angle, options.Panels && (frame.Word + frame.Line) % 3 == 0, 1 + Math.Sin(enter * Math.PI) * .11 * options.Motion + level * .025 * options.Motion);
        if (icon != null) Icon(dc, icon, centerX + Math.Min(lineWidth * .46, size * (word.Length * .3 + .9)), y - size * .13, size * .8, color, options.Depth, angle * 1.6);
        dc.Pop();
    }

    /// <summary>
    /// Paint scales alpha into a byte. Shade multiplies each channel, so the amounts used here, all
    /// below 1, darken the colour.
    /// </summary>
    static SolidColorBrush Paint(Color color, double alpha = 1) => new(Color.FromArgb((byte)(255 * alpha), color.R, color.G, color.B));
    static Color Shade(Color color, double amount) => Color.FromRgb((byte)(color.R * amount), (byte)(color.G * amount), (byte)(color.B * amount));

    /// <summary>
    /// Text is centred on the origin, then translated, rotated and scaled. The fit factor only ever
    /// shrinks text, so 800-unit-wide text with a width of 400 gives .5. The four pushes are undone
    /// by the four Pops at the end.
    /// </summary>
    static void Word(DrawingContext dc, string text, double x, double y, double font, double width, Color color, double depth, double alpha, double angle, bool panel, double punch)
    {
        var face = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Black, FontStretches.Normal);
        var type = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, font, Brushes.White, 1);
        double fit = Math.Min(1, width / Math.Max(1, type.WidthIncludingTrailingWhitespace));
        var geometry = type.BuildGeometry(new Point(-type.WidthIncludingTrailingWhitespace / 2, -type.Height / 2));
        dc.PushOpacity(alpha);
        dc.PushTransform(new TranslateTransform(x, y));
        dc.PushTransform(new RotateTransform(angle * 180 / Math.PI));
        dc.PushTransform(new ScaleTransform(fit * punch, fit * punch));
        if (panel)
        {
            var rect = new Rect(-type.WidthIncludingTrailingWhitespace / 2 - font * .14, -font * .58, type.WidthIncludingTrailingWhitespace + font * .28, font * 1.14);
            // Extrusion copies are drawn from the farthest offset (k=10) to the nearest, so nearer
            // layers cover deeper ones.
            for (int k = 10; k >= 1; k--) { dc.PushTransform(new TranslateTransform(k * font * .007 * depth, k * font * .007 * depth)); dc.DrawRoundedRectangle(Paint(Shade(color, .24)), null, rect, font * .07, font * .07); dc.Pop(); }
            dc.DrawRoundedRectangle(Paint(color), new Pen(Paint(color, .15), font * .035), rect, font * .07, font * .07);
            dc.DrawGeometry(Paint(Color.FromRgb(33, 26, 27)), null, geometry);
        }
        else
        {
            // The layers get lighter toward the front, from shade .23 at k=12 to .428 at k=1.
            for (int k = 12; k >= 1; k--) { dc.PushTransform(new TranslateTransform(k * font * .008 * depth, k * font * .007 * depth)); dc.DrawGeometry(Paint(Shade(color, .23 + (12 - k) * .018)), null, geometry); dc.Pop(); }
            dc.DrawGeometry(Paint(color), null, geometry);
        }
        dc.Pop(); dc.Pop(); dc.Pop(); dc.Pop();
    }

    /// <summary>
    /// The text is lowercased and stripped of non-letters before matching English and German
    /// keywords, so "Love!" becomes "love" and maps to "heart".
    /// </summary>
    static string? Symbol(string text)
    {
        string clean = new(text.ToLowerInvariant().Where(char.IsLetter).ToArray());
        return clean switch
        {
            "look" or "eyes" or "sieh" or "see" or "eye" or "blick" or "sehen" or "augen" => "eye",
            "talk" or "says" or "wort" or "say" or "sag" or "sagen" or "reden" or "speak" or "words" or "worte" => "speech",
            "love" or "herz" or "heart" or "liebe" or "lieben" => "heart",
            "moon" or "mond" or "night" or "nacht" => "moon",
            "star" or "stars" or "stern" or "shine" or "sterne" or "leuchten" => "star",
            "road" or "map" or "way" or "weg" or "karte" or "reise" => "map",
            _ => null
        };
    }

    /// <summary>
    /// Paths sit in a unit space of about ±0.5 and are scaled by size. Any kind without its own
    /// path, including "star", gets the default star outline. The depth offsets are pushed after
    /// the scale, so they grow with size.
    /// </summary>
    static void Icon(DrawingContext dc, string kind, double x, double y, double size, Color color, double depth, double angle)
    {
        Geometry geometry = Geometry.Parse(kind switch
        {
            "eye" => "M -.55,0 C -.25,-.43 .25,-.43 .55,0 C .25,.43 -.25,.43 -.55,0 Z",
            "speech" => "M -.3,-.32 L .3,-.32 Q .46,-.32 .46,-.16 L .46,.12 Q .46,.28 .3,.28 L .01,.28 -.38,.49 -.24,.28 -.3,.28 Q -.46,.28 -.46,.12 L -.46,-.16 Q -.46,-.32 -.3,-.32 Z",
            "heart" => "M 0,.45 C -1,-.12 -.36,-.72 0,-.25 C .36,-.72 1,-.12 0,.45 Z",
            "moon" => "M .3,-.4 C -.65,-.65 -.65,.65 .3,.4 C -.19,.25 -.19,-.25 .3,-.4 Z",
            "map" => "M -.48,-.3 L -.15,-.43 .15,-.27 .48,-.4 .48,.3 .15,.43 -.15,.27 -.48,.4 Z",
            _ => "M 0,-.48 L .12,-.17 .46,-.15 .2,.065 .28,.39 0,.21 -.28,.39 -.2,.065 -.46,-.15 -.12,-.17 Z"
        });
        dc.PushTransform(new TranslateTransform(x, y)); dc.PushTransform(new RotateTransform(angle * 180 / Math.PI)); dc.PushTransform(new ScaleTransform(size, size));
        for (int k = 8; k >= 1; k--) { dc.PushTransform(new TranslateTransform(k * .009 * depth, k * .008 * depth)); dc.DrawGeometry(Paint(Shade(color, .32)), null, geometry); dc.Pop(); }
        dc.DrawGeometry(Paint(color), null, geometry);
        // Only the eye gets a dark pupil and a white highlight on top of its shape.
        if (kind == "eye")
        {
            dc.DrawEllipse(Paint(Color.FromRgb(29, 23, 32)), null, new Point(0, 0), .13, .21);
            dc.DrawEllipse(Paint(Colors.White), null, new Point(.035, -.065), .038, .038);
        }
        dc.Pop(); dc.Pop(); dc.Pop();
    }
}

/// <summary>
/// The control ignores hit testing so input passes through to whatever is underneath.
/// </summary>
public sealed class MonitorOverlay : System.Windows.FrameworkElement
{
    DesktopLayout? _layout;
    /// <summary>
    /// Replacing the layout invalidates the visual so it is drawn again.
    /// </summary>
    public DesktopLayout? Layout { get => _layout; set { _layout = value; InvalidateVisual(); } }
    public MonitorOverlay() => IsHitTestVisible = false;
    protected override void OnRender(DrawingContext dc)
    {
        if (_layout == null || _layout.Displays.Count < 2) return;
        var borderPen = new Pen(new SolidColorBrush(Color.FromArgb(155, 201, 173, 241)), 1);
        for (int i = 0; i < _layout.Displays.Count; i++)
        {
            DesktopDisplay display = _layout.Displays[i];
            var (left, top, width, height) = _layout.RelativeBounds(display);
            // The bounds from RelativeBounds are treated as fractions of the control's actual
            // size.
            var rect = new Rect(left * ActualWidth, top * ActualHeight, width * ActualWidth, height * ActualHeight);
            dc.DrawRectangle(null, borderPen, rect);
            // Displays are numbered from 1, and the primary display gets an extra label.
            string label = $"{i + 1}{(display.Primary ? " · Hauptbildschirm" : "")}";
            var text = new FormattedText(label, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, Brushes.White, System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip);
            var point = new Point(rect.Left + 6, rect.Top + 5);
            // The dark backing box pads the text by 3 units horizontally and 2 vertically.
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(210, 19, 16, 29)), null, new Rect(point.X - 3, point.Y - 2, text.Width + 6, text.Height + 4), 3, 3);
            dc.DrawText(text, point);
        }
    }
}
