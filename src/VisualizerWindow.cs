using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace WallpaperMusic;

/// <summary>
/// The desktop wallpaper: a borderless window holding one VisualizerSurface, placed as a child of
/// the shell's wallpaper host so that it draws behind the desktop icons.
/// </summary>
public sealed class VisualizerWindow : Window
{
    readonly AudioCaptureService _audio;
    readonly MediaSessionService? _media;
    readonly DispatcherTimer _pace = new() { Interval = TimeSpan.FromMilliseconds(500) };
    VisualizerSettings _settings;
    VisualizerSurface _surface;
    string _renderer;
    bool _attached, _enabled;
    int _fps;
    string _error = "";
    Stopwatch? _probe;
    readonly List<double> _intervals = [], _costs = [];
    double _frameStart = -1, _lastFrame = -1;

    public DesktopLayout Layout { get; private set; }
    public bool IsReady { get; private set; }
    public string HostStatus { get; private set; } = "Hintergrund wird vorbereitet …";
    public bool RendererBusy { get; private set; }
    public bool RendererChangePending { get; private set; }
    public string RendererStatus => _renderer == "cpu" ? "CPU · Software-Rendering aktiv"
        // Tier 0 means Windows offers no graphics acceleration, whatever was chosen.
        : RenderCapability.Tier >> 16 == 0 ? "GPU gewählt · keine Hardwarebeschleunigung verfügbar" : "GPU · Hardwarebeschleunigung aktiv";
    /// <summary>
    /// The scene renders in this process, so there are no separate renderer processes to add.
    /// </summary>
    public IReadOnlyList<int> RendererProcessIds => [];
    public NowPlaying? DiagnosticMedia { get => _surface.DiagnosticMedia; set => _surface.DiagnosticMedia = value!; }
    public string Diagnostics => $"Hintergrundfenster {(IsVisible ? "sichtbar" : "verborgen")} · {HostStatus} · {RendererStatus}" + (_error.Length > 0 ? " · Letzter Fehler: " + _error : "");

    public VisualizerWindow(AudioCaptureService audio, VisualizerSettings settings, MediaSessionService? media = null)
    {
        _audio = audio;
        _media = media;
        _settings = settings;
        _enabled = settings.Enabled;
        _renderer = settings.Performance.Renderer;
        Title = "Wallpaper Music · Hintergrund";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Background = Brushes.Black;
        Layout = DesktopLayout.Capture(settings.Monitor);
        _surface = CreateSurface();
        SourceInitialized += (_, _) => ApplyRenderMode();
        _pace.Tick += (_, _) => Pace();
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        Dispatcher.Hooks.OperationStarted += OnOperationStarted;
        Dispatcher.Hooks.OperationCompleted += OnOperationCompleted;
    }

    VisualizerSurface CreateSurface()
    {
        var surface = new VisualizerSurface { Desktop = true, Audio = _audio, Media = _media! };
        Content = surface;
        _fps = 0;
        ApplyQuality(surface);
        // The surface takes its rate as handed, so its first one comes from Pace too.
        _surface = surface;
        Pace();
        return surface;
    }

    /// <summary>
    /// A copy of the settings with another frame rate; WithStyle of the current look copies
    /// everything else unchanged.
    /// </summary>
    VisualizerSettings Paced(int fps)
    {
        var copy = _settings.WithStyle(_settings.SceneMode == "kinetic" ? "Kinetic" : _settings.Style);
        copy.FramesPerSecond = fps;
        return copy;
    }

    void ApplyQuality(VisualizerSurface surface)
    {
        var performance = _settings.Performance;
        // Below full scale the scene is drawn into a smaller bitmap and stretched to the desktop.
        surface.CacheMode = performance.RenderScale < 1 ? new BitmapCache(performance.RenderScale) : null;
        RenderOptions.SetEdgeMode(surface, performance.Quality == "low" ? EdgeMode.Aliased : EdgeMode.Unspecified);
        RenderOptions.SetBitmapScalingMode(surface, performance.Quality switch { "low" => BitmapScalingMode.LowQuality, "high" => BitmapScalingMode.HighQuality, _ => BitmapScalingMode.Linear });
    }

    void ApplyRenderMode()
    {
        if (PresentationSource.FromVisual(this) is HwndSource source)
            source.CompositionTarget.RenderMode = _renderer == "cpu" ? RenderMode.SoftwareOnly : RenderMode.Default;
    }

    public void ActivateWallpaper()
    {
        try
        {
            Layout = DesktopLayout.Capture(_settings.Monitor);
            var host = WallpaperHost();
            if (host == 0)
            {
                IsReady = false;
                HostStatus = "Der Windows-Desktop stellt keine Hintergrundebene bereit. Bitte den Explorer neu starten.";
                return;
            }
            var handle = new WindowInteropHelper(this).EnsureHandle();
            // A child window moves with the desktop host and never covers other programs.
            SetWindowLong(handle, -16, (GetWindowLong(handle, -16) & ~unchecked((int)0x80000000)) | 0x40000000);
            if (SetParent(handle, host) == 0) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            _attached = true;
            if (!IsVisible) Show();
            Place(handle, host);
            _pace.Start();
            IsReady = true;
            _error = "";
            HostStatus = $"Hinter den Desktopsymbolen · {Layout.Displays.Count} {(Layout.Displays.Count == 1 ? "Display" : "Displays")} · {Layout.Bounds.Width} × {Layout.Bounds.Height}";
        }
        catch (Exception ex)
        {
            IsReady = false;
            _error = ex.Message;
            HostStatus = "Hintergrund konnte nicht hinter die Desktopsymbole gelegt werden: " + ex.Message;
        }
    }

    /// <summary>
    /// The host covers the whole virtual screen, so the layout is placed relative to its corner,
    /// in physical pixels.
    /// </summary>
    void Place(nint handle, nint host)
    {
        GetWindowRect(host, out var origin);
        if (!SetWindowPos(handle, 0, Layout.Bounds.X - origin.Left, Layout.Bounds.Y - origin.Top, Layout.Bounds.Width, Layout.Bounds.Height, 0x0010 | 0x0004 | 0x0040))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Message 0x052C asks Progman to put a WorkerW behind the desktop icons. It is the WorkerW
    /// after the one holding SHELLDLL_DefView, or on newer Windows a child of Progman.
    /// </summary>
    static nint WallpaperHost()
    {
        var progman = FindWindow("Progman", null);
        if (progman == 0) return 0;
        SendMessageTimeout(progman, 0x052C, 0xD, 1, 0, 1000, out _);
        nint worker = 0;
        EnumWindows((window, _) =>
        {
            if (FindWindowEx(window, 0, "SHELLDLL_DefView", null) != 0) worker = FindWindowEx(0, window, "WorkerW", null);
            return worker == 0;
        }, 0);
        if (worker == 0) worker = FindWindowEx(progman, 0, "WorkerW", null);
        return worker;
    }

    public void ApplySettings(VisualizerSettings settings)
    {
        _settings = settings;
        RendererChangePending = settings.Performance.Renderer != _renderer;
        ApplyQuality(_surface);
        _fps = 0;
        Pace();
        var layout = DesktopLayout.Capture(settings.Monitor);
        var moved = layout.Signature != Layout.Signature;
        Layout = layout;
        var wasEnabled = _enabled;
        _enabled = settings.Enabled;
        if (!settings.Enabled)
        {
            if (IsVisible) { Hide(); RefreshWallpaper(); }
            return;
        }
        // Switched on again, or moved to other displays: placed anew.
        if (!wasEnabled || _attached && moved) ActivateWallpaper();
    }

    /// <summary>
    /// Sets the drawing rate from the performance rules; a fullscreen window over the whole
    /// wallpaper stops the drawing when the user chose that.
    /// </summary>
    void Pace()
    {
        var fullscreen = _attached && PerformanceMonitor.FullscreenForeground(Layout);
        var playing = (_media?.Current ?? DiagnosticMedia)?.Playing == true;
        var fps = PerformanceSettings.EffectiveFps(_settings.FramesPerSecond, _settings.Performance.ReduceWhenIdle, playing, _audio.Latest.Level, fullscreen, _settings.Performance.PauseFullscreen);
        _surface.Visibility = fullscreen && _settings.Performance.PauseFullscreen ? Visibility.Hidden : Visibility.Visible;
        if (fps == _fps) return;
        _fps = fps;
        _surface.SetSettings(Paced(fps));
    }

    public async Task RestartRendererAsync()
    {
        if (RendererBusy) return;
        RendererBusy = true;
        try
        {
            var media = _surface.DiagnosticMedia;
            _surface.Stop();
            _renderer = _settings.Performance.Renderer;
            ApplyRenderMode();
            _surface = CreateSurface();
            _surface.DiagnosticMedia = media;
            // Lets the new surface load and draw its first frame before the change counts as done.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            RendererChangePending = false;
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            throw;
        }
        finally { RendererBusy = false; }
    }

    public Task BeginFrameProbeAsync()
    {
        _intervals.Clear();
        _costs.Clear();
        _frameStart = _lastFrame = -1;
        _probe = Stopwatch.StartNew();
        return Task.CompletedTask;
    }

    public Task<string> EndFrameProbeAsync()
    {
        var elapsed = _probe?.Elapsed.TotalMilliseconds ?? 0;
        _probe = null;
        return Task.FromResult(JsonSerializer.Serialize(new { intervals = _intervals, costs = _costs, elapsed }));
    }

    // WPF draws a frame in one render operation of the dispatcher: its start times give the
    // intervals, its length the cost.
    void OnOperationStarted(object? sender, DispatcherHookEventArgs e)
    {
        if (_probe is not null && e.Operation.Priority == DispatcherPriority.Render) _frameStart = _probe.Elapsed.TotalMilliseconds;
    }

    void OnOperationCompleted(object? sender, DispatcherHookEventArgs e)
    {
        if (_probe is null || _frameStart < 0 || e.Operation.Priority != DispatcherPriority.Render) return;
        if (_lastFrame >= 0) _intervals.Add(_frameStart - _lastFrame);
        _costs.Add(_probe.Elapsed.TotalMilliseconds - _frameStart);
        _lastFrame = _frameStart;
        _frameStart = -1;
    }

    void OnDisplaySettingsChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(() =>
    {
        Layout = DesktopLayout.Capture(_settings.Monitor);
        if (_attached && _settings.Enabled) ActivateWallpaper();
    });

    /// <summary>
    /// Setting the current wallpaper again makes Windows repaint it where the scene was.
    /// </summary>
    static void RefreshWallpaper()
    {
        var path = new StringBuilder(260);
        if (SystemParametersInfo(0x0073, (uint)path.Capacity, path, 0)) SystemParametersInfo(0x0014, 0, path, 0);
    }

    protected override void OnClosed(EventArgs e)
    {
        _pace.Stop();
        _surface.Stop();
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        Dispatcher.Hooks.OperationStarted -= OnOperationStarted;
        Dispatcher.Hooks.OperationCompleted -= OnOperationCompleted;
        base.OnClosed(e);
        if (_attached) RefreshWallpaper();
    }

    [StructLayout(LayoutKind.Sequential)] struct NativeRect { public int Left, Top, Right, Bottom; }
    delegate bool EnumWindowsProc(nint window, nint parameter);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint FindWindow(string className, string? title);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint FindWindowEx(nint parent, nint after, string className, string? title);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll")] static extern nint SendMessageTimeout(nint window, uint message, nint wParam, nint lParam, uint flags, uint timeout, out nint result);
    [DllImport("user32.dll", SetLastError = true)] static extern nint SetParent(nint child, nint parent);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] static extern int GetWindowLong(nint window, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] static extern int SetWindowLong(nint window, int index, int value);
    [DllImport("user32.dll", SetLastError = true)] static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint window, out NativeRect rect);
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", CharSet = CharSet.Unicode)] static extern bool SystemParametersInfo(uint action, uint parameter, StringBuilder value, uint flags);
}
