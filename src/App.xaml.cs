using System.Windows;
using Forms = System.Windows.Forms;

namespace WallpaperMusic;

/// <summary>
/// Starts the app: one instance with the wallpaper, the dashboard and the tray icon, or one job
/// of a command-line switch that ends the process.
/// </summary>
public partial class App : Application
{
    static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WallpaperMusic", "settings.json");
    Mutex? _instance;
    EventWaitHandle? _quit;
    RegisteredWaitHandle? _quitWait;
    Forms.NotifyIcon? _tray;
    SettingsService? _store;
    VisualizerSettings? _settings;
    MediaSessionService? _media;
    AudioCaptureService? _audio;
    CursorService? _cursor;
    AppUpdateService? _updates;
    MainWindow? _dashboard;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        try
        {
            if (args.Length == 0 || args[0] == "--wallpaper-only") StartDesktop(args.Length == 0);
            else { await RunSwitchAsync(args); Shutdown(0); }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Wallpaper Music", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>
    /// The switches that the installer, the Windows uninstall entry, the cursor guard and the
    /// self-tests start; none of them opens the dashboard or takes the instance mutex.
    /// </summary>
    static async Task RunSwitchAsync(string[] args)
    {
        string Argument(int index) => index < args.Length ? args[index] : throw new ArgumentException("Fehlende Angabe für " + args[0] + ".");
        switch (args[0])
        {
            case "--install": InstallationService.Start(InstallationService.Install()); break;
            case "--uninstall": InstallationService.BeginUninstall(); break;
            case "--uninstall-cleanup": InstallationService.CompleteUninstall(); break;
            case "--cursor-guard": await CursorGuard.WatchAsync(int.Parse(Argument(1)), Argument(2)); break;
            case "--cursor-crash-probe": CursorDiagnostics.CrashProbe(); break;
            case "--audio-probe": await AudioIsolationDiagnostics.ProbeAsync(Argument(1) == "music", Argument(2), Argument(3)); break;
            case "--self-test": AppDiagnostics.Run(); break;
            case "--cursor-test": await CursorDiagnostics.RunNativeAsync(); break;
            case "--audio-test": await AudioIsolationDiagnostics.RunAsync(); break;
            case "--export-brand": BrandAssets.Export(Argument(1)); break;
            case "--render-benchmark":
            {
                // Runs on the user's own display settings but never saves the changes it makes.
                var settings = new SettingsService(SettingsPath).Load();
                using var audio = new AudioCaptureService();
                var window = new VisualizerWindow(audio, settings);
                try
                {
                    window.ActivateWallpaper();
                    File.WriteAllText("render-benchmark.json", await RenderBenchmark.RunAsync(window, settings));
                }
                finally { window.Close(); }
                break;
            }
            default: throw new ArgumentException("Unbekannter Startparameter: " + args[0]);
        }
    }

    void StartDesktop(bool showDashboard)
    {
        _instance = new Mutex(true, @"Local\WallpaperMusic.Desktop", out var first);
        if (!first)
        {
            // Another copy already runs the desktop; it stays as it is.
            _instance.Dispose();
            _instance = null;
            Shutdown(0);
            return;
        }
        // The installer and the uninstaller set this event to have the running copy quit.
        _quit = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\WallpaperMusic.Quit");
        _quitWait = ThreadPool.RegisterWaitForSingleObject(_quit, (_, _) => Dispatcher.BeginInvoke(Quit), null, Timeout.Infinite, true);

        var store = _store = new SettingsService(SettingsPath);
        var settings = _settings = store.Load();
        var media = _media = new MediaSessionService();
        _audio = new AudioCaptureService();
        _audio.Start(settings, () => media.Current);
        var visualizer = new VisualizerWindow(_audio, settings, media);
        // The pointer design and auto-hide also run while the dashboard is closed.
        _cursor = new CursorService();
        _cursor.Apply(settings.Mouse);
        // The update check may save from a background task; the save goes through the UI thread
        // like every other one.
        _updates = new AppUpdateService(settings, () => Dispatcher.Invoke(() => store.Save(settings)));
        var dashboard = _dashboard = new MainWindow(_audio, store, visualizer, settings, media, _cursor, _updates);
        MainWindow = dashboard;
        if (settings.Enabled) visualizer.ActivateWallpaper();
        if (showDashboard) dashboard.Show();

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Wallpaper Music öffnen", null, (_, _) => dashboard.ShowDashboard());
        menu.Items.Add("Updates", null, (_, _) => dashboard.ShowUpdates());
        menu.Items.Add("Windows-Mauszeiger wiederherstellen", null, (_, _) => dashboard.RestoreMouse());
        menu.Items.Add("Beenden", null, (_, _) => Quit());
        _tray = new Forms.NotifyIcon { Icon = BrandAssets.TrayIcon(), Text = "Wallpaper Music", ContextMenuStrip = menu, Visible = true };
        _tray.DoubleClick += (_, _) => dashboard.ShowDashboard();
        _tray.BalloonTipClicked += (_, _) => dashboard.ShowUpdates();
        _updates.UpdateAvailable += release => Dispatcher.BeginInvoke(() =>
            _tray?.ShowBalloonTip(10000, "Update verfügbar", "Version " + release.Version + " von Wallpaper Music ist bereit. Hier klicken zum Installieren.", Forms.ToolTipIcon.Info));
        _updates.Start();
    }

    void Quit()
    {
        if (_dashboard is not null) _dashboard.IsExiting = true;
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_dashboard is not null) _dashboard.IsExiting = true;
        if (_store is not null && _settings is not null)
        {
            try { _store.Save(_settings); } catch (Exception) { }
        }
        // Disposing the cursor service brings the Windows pointer back.
        _cursor?.Dispose();
        _audio?.Dispose();
        _media?.Dispose();
        _updates?.Dispose();
        if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); }
        _quitWait?.Unregister(null);
        _quit?.Dispose();
        if (_instance is not null) { _instance.ReleaseMutex(); _instance.Dispose(); }
        base.OnExit(e);
    }
}
