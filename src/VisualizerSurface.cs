/*
 * Draws an audio-reactive wallpaper scene: a background, one of several spectrum shapes, optional
 * kinetic artwork, an edge glow, lyrics, track info and a clock. A DispatcherTimer tick pulls the
 * latest audio frame, smooths its level and 64 bands into fields, advances an animation phase and
 * invalidates the element. OnRender then reads that shared state. SetSettings must be called to
 * apply a settings object: it sets the tick rate, the accent colour and the decoded images. In
 * Thumbnail mode the element draws a flat backdrop and skips images, edge glow, lyrics and clock.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace WallpaperMusic;

public sealed class VisualizerSurface : FrameworkElement
{
    private readonly DispatcherTimer _timer = new(DispatcherPriority.Background);
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Smoothed band values, scaled by Sensitivity and clamped to 0..1 on each tick; OnRender reads
    /// only these, never the raw frame bands.
    /// </summary>
    private readonly float[] _bands = new float[64];
    /// <summary>
    /// Empty starting frame with 64 bands and 256 wave samples, so rendering before the first tick
    /// finds arrays of the lengths the draw methods index.
    /// </summary>
    private AudioFrame _frame = new(new float[64], new float[256], 0);
    private VisualizerSettings _settings = new();
    private BitmapImage _image;
    private BitmapImage _centerImage;
    /// <summary>
    /// Texture limit used for the last background decode; SetSettings compares against it to force
    /// a re-decode.
    /// </summary>
    private int _imageLimit;
    private string _imagePath = "", _centerPath = "";
    /// <summary>
    /// _time is an animation phase that only advances while audio is audible; _lastTick is the
    /// clock reading of the previous tick; _level is the smoothed loudness in 0..1.
    /// </summary>
    private double _time, _lastTick, _level;
    private Color _accent = Colors.MediumPurple;
    /// <summary>
    /// Fixed end colours of the Mix gradient, with the accent as its midpoint.
    /// </summary>
    private readonly Color _pink = Color.FromRgb(255,91,190), _blue = Color.FromRgb(102,98,255);
    public AudioCaptureService Audio { get; set; }
    public MediaSessionService Media { get; set; }
    private NowPlaying _diagnosticMedia;
    /// <summary>
    /// Fallback track used wherever Media has no current track; setting it redraws at once.
    /// </summary>
    public NowPlaying DiagnosticMedia { get => _diagnosticMedia; set { _diagnosticMedia = value; InvalidateVisual(); } }
    public bool Thumbnail { get; set; }
    // The desktop wallpaper is paced by VisualizerWindow through EffectiveFps, so its rate is
    // used as handed.
    public bool Desktop { get; set; }
    public string ImageError { get; private set; } = "";

    public VisualizerSurface()
    {
        ClipToBounds = true;
        _timer.Interval = TimeSpan.FromSeconds(1.0 / 30.0);
        _timer.Tick += (_,_) =>
        {
            // dt is capped at 0.1 s, so a long gap between ticks cannot make the smoothing or the
            // phase jump.
            double time = _clock.Elapsed.TotalSeconds, dt = Math.Clamp(time - _lastTick, 0, 0.10);
            _lastTick = time;
            // _lastTick is updated before this early return, so resuming from a pause does not see
            // the paused time as one large dt.
            if (!IsVisible || _settings.Paused) return;
            if (Audio is { } audio) _frame = audio.Latest;
            // The phase advances at 2 × level × Motion per second, so with level 0.5, Motion 1 and
            // dt 1/30 it gains 1/30; silence freezes the motion.
            if (_frame.Level > 0.001) _time += dt * Math.Clamp(_frame.Level,0,1) * 2 * Math.Max(0, _settings.Motion);
            // Frame-rate-independent exponential smoothing: Smoothing 1 gives coefficient 4, so at
            // dt 1/30 rate ≈ 0.125; Smoothing 0 gives 29 and rate ≈ 0.62.
            double rate = 1 - Math.Exp(-dt * (4 + (1.0 - _settings.Smoothing) * 25));
            // Sensitivity is a percentage, so 100 passes the level unchanged before clamping.
            _level += (Math.Clamp(_frame.Level * _settings.Sensitivity / 100f, 0, 1) - _level) * rate;
            for (int i = 0; i < _bands.Length; i++) _bands[i] += (Math.Clamp(_frame.Bands[i] * _settings.Sensitivity / 100f, 0, 1) - _bands[i]) * (float)rate;
            InvalidateVisual();
        };
        // Resetting _lastTick on start keeps the first dt near one interval rather than the time
        // spent unloaded.
        Loaded += (_,_) => { _lastTick = _clock.Elapsed.TotalSeconds; _timer.Start(); };
        Unloaded += (_,_) => _timer.Stop();
        IsVisibleChanged += (_,_) => { if (IsVisible && IsLoaded) { _lastTick = _clock.Elapsed.TotalSeconds; _timer.Start(); } else _timer.Stop(); };
    }
    /// <summary>
    /// Bypasses smoothing and sensitivity: level and all 64 bands are taken from the frame as they
    /// are, and the frame needs at least 64 bands.
    /// </summary>
    public void SetFrame(AudioFrame frame) { _frame = frame; _level = frame.Level; Array.Copy(frame.Bands,_bands,64); InvalidateVisual(); }
    public void Stop() => _timer.Stop();
    public void SetSettings(VisualizerSettings settings)
    {
        _settings = settings;
        // Thumbnails run at no more than 20 fps, the desktop surface at the rate it is handed (5 fps
        // when idle, up to 120), and the dashboard preview is held between 15 and 60 fps.
        TimeSpan interval = TimeSpan.FromSeconds(1.0 / (Thumbnail ? Math.Min(20, settings.FramesPerSecond) : Desktop ? settings.FramesPerSecond : Math.Clamp(settings.FramesPerSecond, 15, 60)));
        // Assigning only on change leaves the timer untouched when the rate is the same.
        if (_timer.Interval != interval) _timer.Interval = interval;
        // The kinetic scene takes its colour from the kinetic settings; otherwise the accent hex
        // is used. The result feeds Mix, the glows and the edges.
        _accent = (Color)ColorConverter.ConvertFromString(settings.SceneMode == "kinetic" ? settings.Kinetic.ColorHex : settings.AccentHex);
        ImageError = "";
        if (!Thumbnail)
        {
            // Clearing the cached path makes LoadImage decode the background again at the new
            // limit even if the file is unchanged.
            if (_imageLimit != settings.Performance.TextureLimit) { _imageLimit = settings.Performance.TextureLimit; _imagePath = ""; }
            LoadImage(settings.BackgroundImage, ref _imagePath, ref _image, _imageLimit);
            // The centre image is capped at 600 pixels on its longer side.
            LoadImage(settings.CenterImage, ref _centerPath, ref _centerImage, 600);
        }
        InvalidateVisual();
    }
    /// <summary>
    /// Decodes an image so its longer side is at most width pixels, and skips all work when the
    /// path is unchanged and was read. An empty path clears the image, and an unreadable file
    /// leaves it null and sets ImageError.
    /// </summary>
    private void LoadImage(string path, ref string oldPath, ref BitmapImage target, int width)
    {
        // This comparison is the cache check, which is why oldPath is passed by ref. A path that
        // failed is read again, so ImageError, cleared by each SetSettings, is set again.
        if (path == oldPath && (target is not null || string.IsNullOrEmpty(path))) return;
        oldPath = path; target = null;
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            // The first decoder is created only to read the pixel size, so that the longer side
            // can be limited without upscaling smaller images. It reads from a stream closed at the
            // end of this block, and OnLoad decodes the bitmap at once, so the file isn't locked.
            using var stream = System.IO.File.OpenRead(new Uri(path, UriKind.Absolute).LocalPath);
            var decoder = BitmapFrame.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // Only one decode dimension is set, so the aspect ratio is kept. For example,
            // 3840×2160 with a limit of 1920 decodes at width 1920, while 800×1200 decodes at
            // height 1200 without upscaling.
            if (decoder.PixelWidth >= decoder.PixelHeight) bitmap.DecodePixelWidth = Math.Min(width, decoder.PixelWidth);
            else bitmap.DecodePixelHeight = Math.Min(width, decoder.PixelHeight);
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            // Freezing makes the bitmap immutable so it can be drawn on every frame without change
            // tracking.
            bitmap.EndInit(); bitmap.Freeze(); target = bitmap;
        }
        catch { ImageError = "Bild nicht lesbar. Bitte eine JPG-, PNG- oder BMP-Datei wählen."; }
    }
    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight; if (w <= 0 || h <= 0) return;
        if (!Thumbnail) DrawBackground(dc, w, h);
        else dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(13,12,21)), null, new Rect(0,0,w,h));
        // Outside thumbnails, the scene size is height × Size × 2.4, so h = 1080 and Size 0.5 give
        // 1296 and a ring radius of about 376. The position is given as fractions of width and
        // height.
        double size = Thumbnail ? Math.Min(w * 0.85, h * 1.55) : h * _settings.Size * 2.4, x = Thumbnail ? w / 2 : w * _settings.PositionX, y = Thumbnail ? h * 0.48 : h * _settings.PositionY;
        // These two pushes are matched by the two Pops below; each style draws around (0,0), which
        // lands at the chosen position.
        dc.PushOpacity(_settings.Opacity); dc.PushTransform(new TranslateTransform(x,y));
        // The kinetic scene draws no spectrum shape here; its artwork is drawn after the pops, so
        // it is unaffected by that opacity and offset.
        if (_settings.SceneMode == "kinetic") { }
        else if (_settings.Style == "Halo") DrawHalo(dc, size * 0.29);
        else if (_settings.Style == "Ring") DrawRing(dc, size * 0.29);
        else if (_settings.Style is "Bars" or "Mirror" or "Blocks") DrawBars(dc, size, Math.Min(size * .36, h * .5));
        else if (_settings.Style == "Wave") DrawWave(dc, size, size*.22);
        else if (_settings.Style == "Aurora") DrawAurora(dc, size, size*.32);
        dc.Pop(); dc.Pop();
        if (_settings.SceneMode == "kinetic") KineticArtwork.Draw(dc, w, h, _settings, Media?.Current ?? DiagnosticMedia, _level, Thumbnail);
        if (!Thumbnail && _settings.ScreenGlow) DrawEdge(dc, w, h);
        if (!Thumbnail) DrawLyrics(dc, w, h);
        if (!Thumbnail && _settings.ShowClock) Text(dc, DateTime.Now.ToString("HH:mm"), new Point(w*_settings.ClockX,h*_settings.ClockY), h*_settings.ClockSize, Color.FromArgb(210,223,212,255));
    }
    private void DrawBackground(DrawingContext dc, double w, double h)
    {
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(4,5,12)), null, new Rect(0,0,w,h));
        // The track cover replaces the background only in kinetic mode with CoverBackground set;
        // the dark overlay after it keeps later layers readable.
        var artwork = _settings.SceneMode == "kinetic" && _settings.Kinetic.CoverBackground ? (Media?.Current ?? DiagnosticMedia)?.Cover : null;
        if (artwork != null)
        {
            dc.DrawImage(artwork, BackgroundPlacement.Calculate(w,h,artwork.Width,artwork.Height,"cover",1));
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(89,2,2,8)), null, new Rect(0,0,w,h));
        }
        else if (_image != null)
        {
            // The zoom pulses with loudness: level 1 and Motion 1 give a scale of 1.035.
            dc.DrawImage(_image, BackgroundPlacement.Calculate(w,h,_image.Width,_image.Height,_settings.BackgroundFit,1+_level*.035*_settings.Motion));
        }
        else
        {
            var dots = new SolidColorBrush(Color.FromArgb(85,200,202,255));
            // Dot positions come from i by modular arithmetic, so the same 89 dots land in the
            // same places on every frame, within the element.
            for (int i = 1; i < 90; i++) dc.DrawEllipse(dots, null, new Point(i*733%997/997.0*w, i*137%691/691.0*h), .6, .6);
            double r = h * 1.32 * (1 + _level * .012 * _settings.Motion);
            // The planet is centred below the bottom edge, so only its upper arc shows, and it
            // swells by at most 1.2% × Motion.
            dc.DrawImage(WallpaperArt.Planet, new Rect(w*.77-r,h*1.35-r,r*2,r*2));
            var right = new LinearGradientBrush { StartPoint = new Point(.2,0), EndPoint = new Point(1,.2) };
            right.GradientStops.Add(new GradientStop(Colors.Transparent,0));
            right.GradientStops.Add(new GradientStop(Color.FromArgb(220,0,0,5),1));
            dc.DrawRectangle(right, null, new Rect(0,0,w,h));
        }
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb((byte)(_settings.Dim*255),0,0,0)), null, new Rect(0,0,w,h));
    }
    /// <summary>
    /// Maps t in 0..1 through blue→accent for the first half and accent→pink for the second; t =
    /// 0.75 gives the midpoint of accent and pink. The kinetic scene always gets the flat accent.
    /// </summary>
    private Color Mix(double t) { if (_settings.SceneMode == "kinetic") return _accent; t=Math.Clamp(t,0,1); var a=t<.5?_blue:_accent;var b=t<.5?_accent:_pink;t=t<.5?t*2:(t-.5)*2;return Color.FromRgb((byte)(a.R+(b.R-a.R)*t),(byte)(a.G+(b.G-a.G)*t),(byte)(a.B+(b.B-a.B)*t)); }
    private static SolidColorBrush Brush(Color color, double alpha=1) => new(Color.FromArgb((byte)(255*Math.Clamp(alpha,0,1)),color.R,color.G,color.B));
    private void Glow(DrawingContext dc, Point center, double radius, Color color, double opacity)
    { var brush=new RadialGradientBrush(Color.FromArgb((byte)(255*Math.Clamp(opacity,0,1)),color.R,color.G,color.B),Colors.Transparent); dc.DrawEllipse(brush,null,center,radius,radius); }
    private void DrawRing(DrawingContext dc,double radius)
    {
        // The radius grows by up to 5.5% × Motion with loudness, and the glow behind it reaches
        // 1.9 × radius.
        radius *= 1+_level*.055*_settings.Motion; Glow(dc,new Point(0,0),radius*1.9,_accent,_settings.Glow*.45);
        for(int i=0;i<128;i++)
        {
            // 128 spokes start at the top; spokes i and 127−i read the same band, so the ring
            // mirrors about the vertical axis. The colour runs from blue at the top to pink at the
            // bottom.
            double angle=i*Math.PI*2/128-Math.PI/2; int band=i<64?i:127-i; double value=Spectrum(band);
            double length=radius*(.04+value*.65); Color c=Mix((Math.Sin(angle)+1)/2);
            Point a=new(Math.Cos(angle)*radius,Math.Sin(angle)*radius),b=new(Math.Cos(angle)*(radius+length),Math.Sin(angle)*(radius+length));
            // A wider, faint stroke under the main spoke gives the glow, skipped when Glow is
            // nearly zero.
            if(_settings.Glow>.05) dc.DrawLine(new Pen(Brush(c,_settings.Glow*.15),Math.Max(2,radius*.05)),a,b);
            dc.DrawLine(new Pen(Brush(c),Math.Max(1,radius*.017)){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round},a,b);
        }
        DrawCenter(dc,radius);
    }
    private double Spectrum(double index,bool symmetric=false)
    {
        // In the symmetric mapping, index 0 and 63 both read band 63 and the middle reads band 0,
        // so the low bands sit at the centre.
        if(symmetric&&_settings.SymmetricSpectrum)index=Math.Abs(index*2-63);
        // A 1-2-1 weighted average over neighbouring bands, with the edges clamped; it is only
        // returned in balanced mode, which also mixes in the overall level.
        int i=Math.Clamp((int)Math.Round(index),0,63); float value=(_bands[Math.Max(0,i-1)]+_bands[i]*2+_bands[Math.Min(63,i+1)])/4;
        return _settings.BalancedSpectrum ? Math.Clamp(value*.82+_level*.24,0,1) : _bands[i];
    }
    private void DrawHalo(DrawingContext dc,double radius)
    {
        radius*=1+_level*.08*_settings.Motion;Glow(dc,new Point(),radius*2,_accent,_settings.Glow*.52);
        // The four rings are drawn outermost first, so the thick, fully opaque main ring (c = 0)
        // lands on top.
        for(int c=3;c>=0;c--)
        {
            // 193 points step π/96 around the circle; i % 192 makes the closing point reuse the
            // first band. A five-lobed ripple rotates with _time and deepens with loudness.
            var g=new StreamGeometry();using(var d=g.Open()){for(int i=0;i<=192;i++){double a=i*Math.PI/96,r=radius*(1.015+c*.045+Spectrum(i%192/3.0)*.13+Math.Sin(a*5+_time*.7)*(.018+_level*.02)),x=Math.Cos(a)*r,y=Math.Sin(a)*r;if(i==0)d.BeginFigure(new Point(x,y),false,true);else d.LineTo(new Point(x,y),true,false);}}
            dc.PushOpacity(c==0?1:.32);dc.DrawGeometry(null,new Pen(new LinearGradientBrush(_blue,_pink,45),radius*(c==0?.045:.018)),g);dc.Pop();
        }
        for(int i=0;i<3;i++)
        {
            // Three orbs sit 120° apart and circle slightly outside the ring as the phase
            // advances.
            double a=_time*.16+i*Math.PI*2/3,x=Math.Cos(a)*radius*1.08,y=Math.Sin(a)*radius*1.08;
            Glow(dc,new Point(x,y),radius * .09,Mix(i/2.0),.9);
        }
        DrawCenter(dc,radius);
    }
    private void DrawCenter(DrawingContext dc,double radius)
    {
        double d=radius*.86; dc.DrawEllipse(Brush(Color.FromRgb(10,10,18)),new Pen(Brush(_accent,.6),Math.Max(1,radius*.015)),new Point(),d,d);
        // With AutoCover the track cover wins and the centre image is the fallback; without it
        // only the centre image is used.
        var artwork = _settings.AutoCover ? (Media?.Current ?? DiagnosticMedia)?.Cover ?? _centerImage : _centerImage;
        if (artwork is { } image)
        {
            dc.PushClip(new EllipseGeometry(new Point(),d,d));
            // The scale covers the disc and the clip trims the overflow: with d = 100 and a
            // 400×200 image, the scale is 1 and the sides are cut.
            double scale=Math.Max(d*2/image.Width,d*2/image.Height);
            dc.DrawImage(image,new Rect(-image.Width*scale/2,-image.Height*scale/2,image.Width*scale,image.Height*scale));
            // Returning here skips the Halo inner rings, since the artwork fills the disc.
            dc.Pop();return;
        }
        if(_settings.Style=="Halo")
        {
            Glow(dc,new Point(),d,_accent,.7);
            dc.DrawEllipse(null,new Pen(Brush(_pink,.55),radius*.02),new Point(),radius*.62,radius*.62);
            dc.DrawEllipse(null,new Pen(Brush(_blue,.7),radius*.018),new Point(),radius*.52,radius*.52);
        }
    }
    private void DrawBars(DrawingContext dc,double width,double height)
    {
        double barW=width/40;
        for(int i=0;i<40;i++)
        {
            // The floors of 0.015 and 2 px keep silent bars visible.
            double raw=Spectrum(i*63.0/39,true),amount=Math.Clamp(raw,.015,1),barH=Math.Max(2,height*amount);Color c=Mix(i/39.0);
            // Bars and Blocks stand on a baseline at height/3; Mirror centres each bar on the
            // origin.
            double y=_settings.Style=="Mirror"?-barH/2:height/3-barH,x=-width/2+i*barW;
            // The cell count rounds up: with cells 10 high, bar heights of 50 and 55 give 5 and 6
            // cells, and there is always at least one.
            if(_settings.Style=="Blocks"){double band=Math.Max(3,height/12);for(int b=0;b<Math.Max(1,barH/band);b++)dc.DrawRoundedRectangle(Brush(Mix((b/12.0+i/40.0)/2)),null,new Rect(x,height/3-(b+1)*band,barW*.7,band*.67),2,2);}
            else{if(_settings.Glow>.05)dc.DrawRoundedRectangle(Brush(c,.12*_settings.Glow),null,new Rect(x-2,y-2,barW*.75+4,barH+4),barW/2,barW/2);
                // Only the Bars style adds a faint reflection below the baseline at 18% of the bar
                // height.
                dc.DrawRoundedRectangle(Brush(c),null,new Rect(x,y,barW*.7,barH),barW*.3,barW*.3);if(_settings.Style=="Bars")dc.DrawRoundedRectangle(Brush(c,.16),null,new Rect(x,height/3+4,barW*.7,barH*.18),barW*.3,barW*.3);}
        }
    }
    private void DrawWave(DrawingContext dc,double width,double height)
    {
        // 256 wave samples span the width as an open line, so the frame's wave needs at least 256
        // entries; the amplitude scales with Sensitivity.
        var g=new StreamGeometry();using(var c=g.Open()){for(int i=0;i<256;i++){var p=new Point(-width/2+i*width/255.0,_frame.Wave[i]*height*_settings.Sensitivity/100);if(i==0)c.BeginFigure(p,false,false);else c.LineTo(p,true,false);}}
        var gradient=new LinearGradientBrush(_blue,_pink,0); dc.DrawGeometry(null,new Pen(Brush(_accent,_settings.Glow*.25),7),g);dc.DrawGeometry(null,new Pen(gradient,2),g);
    }
    private void DrawAurora(DrawingContext dc,double width,double height)
    {
        // A closed, filled shape rises from the baseline; the sine envelope pins both ends to it,
        // and i/2 maps the 129 points onto bands 0..63.
        var g=new StreamGeometry();using(var c=g.Open()){c.BeginFigure(new Point(-width/2,height/3),true,true);for(int i=0;i<=128;i++){double x=-width/2+width*i/128,curve=Math.Sin(Math.PI*i/128),energy=Spectrum(Math.Min(63,i/2),true);c.LineTo(new Point(x,height/3-height*curve*(.45+.15*Math.Sin(i*.09+_time*.5)+energy*.6)),true,false);}c.LineTo(new Point(width/2,height/3),true,false);}
        var brush=new LinearGradientBrush{StartPoint=new Point(0,0),EndPoint=new Point(0,1)}; brush.GradientStops.Add(new GradientStop(_pink,0));brush.GradientStops.Add(new GradientStop(_accent,.3));brush.GradientStops.Add(new GradientStop(Colors.Transparent,1));
        dc.DrawGeometry(brush,new Pen(Brush(_accent,.5),1),g);
    }
    /// <summary>
    /// Four strips, each 2.2% of the height, fade inward from the edges; with Glow 1 and level 0.5
    /// the alpha is 0.47, about 119 of 255.
    /// </summary>
    private void DrawEdge(DrawingContext dc,double w,double h)
    {
        var a = _settings.SceneMode=="kinetic" ? _accent : _blue; var b = _settings.SceneMode=="kinetic" ? _accent : _pink;
        double alpha=_settings.Glow*(.12+_level*.7),t=Math.Max(2,h*.022);
        dc.DrawRectangle(new LinearGradientBrush(Brush(a,alpha).Color,Colors.Transparent,90),null,new Rect(0,0,w,t));
        dc.DrawRectangle(new LinearGradientBrush(Colors.Transparent,Brush(b,alpha).Color,90),null,new Rect(0,h-t,w,t));
        dc.DrawRectangle(new LinearGradientBrush(Brush(a,alpha).Color,Colors.Transparent,0),null,new Rect(0,0,t,h));
        dc.DrawRectangle(new LinearGradientBrush(Colors.Transparent,Brush(b,alpha).Color,0),null,new Rect(w-t,0,t,h));
        var r=new Pen(new LinearGradientBrush(a,b,0),Math.Max(1,h*.0015));dc.DrawRectangle(null,r,new Rect(1,1,Math.Max(1,w-2),Math.Max(1,h-2)));
    }
    private void Text(DrawingContext dc,string text,Point position,double size,Color color)
    {
        var t=new FormattedText(text,System.Globalization.CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI Light"),size,Brush(color),VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(t,position);
    }
    private void DrawLyrics(DrawingContext dc,double w,double h)
    {
        var current = Media?.Current ?? DiagnosticMedia; if(current==null||string.IsNullOrEmpty(current.Title))return;
        // The offset shifts which line counts as current; the index may be below zero, in which
        // case no line is highlighted.
        int index=current.LineIndex(_settings.LyricsOffset);
        if(_settings.ShowLyrics&&_settings.SceneMode!="kinetic")
        {
            double fontSize=h*_settings.LyricsSize,lineY=h*_settings.LyricsY,lineH=h*_settings.LyricsHeight;
            dc.PushClip(new RectangleGeometry(new Rect(w*_settings.LyricsX,lineY,w*_settings.LyricsWidth,lineH)));
            // Timed lyric lines are preferred; otherwise the plain lyrics are split at line
            // breaks.
            var lines=current.Lyrics.Count>0?current.Lyrics.Select(l=>l.Text).ToArray():current.PlainLyrics.Split('\n');
            // Draws from two lines before the current one to three after, placed relative to the
            // current line, so earlier lines sit above it and may be clipped.
            for(int i=Math.Max(0,index-2);i<Math.Min(lines.Length,Math.Max(0,index)+4);i++)
            {
                var t=new FormattedText(lines[i],System.Globalization.CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface(new FontFamily("Segoe UI"),FontStyles.Normal,FontWeights.Bold,FontStretches.Normal),fontSize,Brush(Color.FromRgb(249,240,231),i==index?1:.3),VisualTreeHelper.GetDpi(this).PixelsPerDip)
                {MaxTextWidth=w*_settings.LyricsWidth,MaxTextHeight=lineH,Trimming=TextTrimming.CharacterEllipsis};
                dc.DrawText(t,new Point(w*_settings.LyricsX,lineY+lineH*.35+(i-Math.Max(0,index))*fontSize*1.8));
            }
            dc.Pop();
        }
        // The artist line sits 1.65 title sizes below the title, at 70% of its size.
        if(_settings.ShowTrackInfo){Text(dc,current.Title,new Point(w*_settings.TrackX,h*_settings.TrackY),h*_settings.TrackSize,Color.FromRgb(240,230,252));Text(dc,current.Artist,new Point(w*_settings.TrackX,h*(_settings.TrackY+_settings.TrackSize*1.65)),h*_settings.TrackSize*.7,Color.FromRgb(169,155,184));}
    }
}
