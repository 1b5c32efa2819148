/*
 * Builds the settings dashboard in code. A sidebar picks one of nine pages, and each page is a
 * stack of card sections whose sliders, toggles, combo boxes and buttons write straight into one
 * shared VisualizerSettings object and then call Apply. Apply pushes those settings to the cursor
 * service, the live preview, the style thumbnails, the expanded preview and the desktop visualizer
 * window, then restarts a 500 ms timer, so a burst of changes is saved once. A 100 ms status timer
 * runs only while the window is visible and refreshes the track, lyrics, audio, renderer, resource
 * and update readouts. When a change alters which controls a page has, BuildPages recreates all
 * pages and the control fields they fill. Closing only hides the window unless IsExiting is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace WallpaperMusic;

public partial class MainWindow : Window
{
    private readonly AudioCaptureService _audio;
    private readonly SettingsService _store;
    private readonly VisualizerWindow _visualizer;
    private readonly VisualizerSettings _settings;
    /// <summary>
    /// Maps each page key to the root element that SelectPage puts into PageHost. The keys are the
    /// same strings that the sidebar RadioButtons carry as Tag.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _pages = [];
    /// <summary>
    /// Keyed by the key argument of Range, so code can move a slider after changing a value
    /// elsewhere, for example when dragging in the preview or typing the hide delay. BuildPages
    /// clears it, so each key refers to the slider on the current pages.
    /// </summary>
    private readonly Dictionary<string, Slider> _sliders = [];
    /// <summary>
    /// Each thumbnail is paired with its style id, so Apply can send it the current settings with
    /// that style forced. These surfaces are stopped before every rebuild and when the window
    /// closes.
    /// </summary>
    private readonly List<(VisualizerSurface surface, string style)> _thumbnails = [];
    private readonly MediaSessionService? _media;
    /// <summary>
    /// Holds the row TextBlocks of the lyrics reader in line order. The index of a row is compared
    /// with the line index that NowPlaying reports.
    /// </summary>
    private readonly List<TextBlock> _lyricRows = [];
    /// <summary>
    /// These TextBlock, Button and ProgressBar fields start as detached placeholders so they are
    /// never null. BuildPages replaces them with the controls that are actually shown, and
    /// UpdateStatus writes to whichever instance is current.
    /// </summary>
    private TextBlock _lyricsStatus = new();
    private TextBlock _audioStatus = new();
    private TextBlock _imageName = new();
    private TextBlock _overviewTrack = new();
    private TextBlock _overviewLyrics = new();
    private TextBlock _systemStatus = new();
    private readonly CursorService? _cursor;
    private readonly AppUpdateService? _updates;
    private TextBlock _updateStatus = new();
    private TextBlock _updateNotes = new();
    private ProgressBar _updateProgress = new();
    private Button _checkUpdate = new();
    private Button _installUpdate = new();
    private Button _cancelUpdate = new();
    private ProgressBar _audioMeter = new();
    private ScrollViewer _lyricsScroll = new();
    private StackPanel _lyricsLines = new();
    private Image _cursorImage = new();
    private Ellipse _cursorHotspot = new();
    private TextBlock _cursorStatus = new();
    private TextBlock _cursorFile = new();
    /// <summary>
    /// Stores the shape, image and colour combination last rendered into the hotspot preview.
    /// UpdateMousePreview renders again only when this key differs, and BuildMouse resets it so
    /// that each new preview image is filled.
    /// </summary>
    private string _cursorArtworkKey = "";
    /// <summary>
    /// Stores the layout signature last applied to the preview. A matching signature lets
    /// UpdatePreviewLayout return at once, even though UpdateStatus calls it ten times a second.
    /// </summary>
    private string _previewLayoutSignature = "";
    /// <summary>
    /// These three fields record what the lyrics reader and the title bar currently show, so
    /// UpdateLyrics and UpdateStatus rebuild them only when the track data changes.
    /// </summary>
    private string _shownPlain = "";
    private string _shownTrack = "";
    private IReadOnlyList<LyricLine>? _shownLyrics;
    private string _selectedPage = "overview";
    /// <summary>
    /// Kept only in this field and not in the settings, so the choice is lost when the window
    /// object goes away.
    /// </summary>
    private bool _followLyrics = true;
    /// <summary>
    /// _ready stays false until the pages exist, so Navigate ignores early RadioButton events.
    /// _placing marks a drag on the placement canvas. _suppressControls lets code set slider and
    /// toggle values without their handlers writing back into the settings and calling Apply again.
    /// </summary>
    private bool _ready, _placing, _suppressControls;
    private TextBlock _kineticTiming = new();
    private readonly PerformanceMonitor _performanceMonitor = new();
    private TextBlock _performanceProfile = new();
    private TextBlock _rendererStatus = new();
    private TextBlock _resourceUsage = new();
    private TextBlock _resourceBreakdown = new();
    private TextBlock _resourceProcesses = new();
    private Button _applyRenderer = new();
    /// <summary>
    /// Starts at DateTime.MinValue, so the first status tick on the performance page measures at
    /// once. After that, measuring happens at most once per second.
    /// </summary>
    private DateTime _nextResourceRefresh;
    /// <summary>
    /// The card Border around the lyrics reader, hidden while the current track has no lyrics.
    /// </summary>
    private FrameworkElement? _lyricsReader;
    /// <summary>
    /// The expanded preview window and its surface and monitor overlay are non-null only while that
    /// window is open. Its Closed handler sets all three back to null.
    /// </summary>
    private Window? _expandedPreview;
    private VisualizerSurface? _expandedSurface;
    private MonitorOverlay? _expandedGuides;
    /// <summary>
    /// Drives UpdateStatus every 100 ms. The IsVisibleChanged handler starts and stops it.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// A one-shot debounce timer: Apply restarts it and its Tick stops it before saving.
    /// </summary>
    private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// When false, closing the window only hides it. Whoever shuts the app down sets it to true
    /// first so that the window really closes.
    /// </summary>
    public bool IsExiting { get; set; }

    /// <summary>
    /// The order matters here. The preview receives audio, media and settings before its layout is
    /// sized. BuildPages runs before _ready becomes true, and the overview radio button is checked
    /// only afterwards, so navigation finds existing pages. The status timer is only hooked up here
    /// and starts when the window becomes visible.
    /// </summary>
    internal MainWindow(AudioCaptureService audio, SettingsService store, VisualizerWindow visualizer, VisualizerSettings settings, MediaSessionService? media = null, CursorService? cursor = null, AppUpdateService? updates = null)
    {
        InitializeComponent();
        _audio = audio;
        _store = store;
        _visualizer = visualizer;
        _settings = settings;
        _media = media;
        Icon = BrandAssets.Raster(64);
        _cursor = cursor;
        _updates = updates;
        Preview.Audio = audio;
        Preview.Media = media;
        Preview.SetSettings(settings);
        UpdatePreviewLayout();
        // SetPlacement casts PlacementTarget.SelectedItem to a ComboBoxItem, so an item has to be
        // selected before any drag on the preview can happen.
        PlacementTarget.SelectedIndex = 0;
        BuildPages();
        _ready = true;
        NavOverview.IsChecked = true;
        // Changed can be raised from whatever thread the update service works on.
        // UpdateUpdateControls moves itself onto the dispatcher when it is called off the UI
        // thread.
        if (_updates is not null) _updates.Changed += UpdateUpdateControls;
        UpdateUpdateControls();
        // The timer stops itself before saving, so one burst of Apply calls ends in a single Save,
        // 500 ms after the last call.
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); Save(); };
        _statusTimer.Tick += (_, _) => UpdateStatus();
        // Refreshes once right away when the window is shown, so it never displays stale values
        // for the first 100 ms. While the window is hidden, no status work runs.
        IsVisibleChanged += (_, _) => { if (IsVisible) { UpdateStatus(); _statusTimer.Start(); } else _statusTimer.Stop(); };
        ModeLabel.Text = UpdateProtocol.VersionText + " · " + (InstallationService.IsRunningInstalled ? "Installiert" : "Portabler Testmodus");
    }

    /// <summary>
    /// Creates a new brush on every call. ColorConverter throws if the string is not a colour, so
    /// callers pass fixed hex literals.
    /// </summary>
    private static SolidColorBrush Paint(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// Wrapping is on for every label, because card widths follow the page width.
    /// </summary>
    private static TextBlock Text(string text, double size = 13, string color = "#EDEBF5") => new()
    {
        Text = text,
        FontSize = size,
        Foreground = Paint(color),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// The 18-unit bottom margin separates the explanatory text from whatever control comes after
    /// it.
    /// </summary>
    private static void Description(Panel panel, string text)
    {
        var description = Text(text, 12, "#9B8EAA");
        description.Margin = new Thickness(0, 0, 0, 18);
        panel.Children.Add(description);
    }

    /// <summary>
    /// Wraps a titled stack in a rounded card Border and adds that card to the page. It returns the
    /// inner stack, so callers add their controls inside the card. The Border can be reached
    /// through stack.Parent, which BuildLyrics uses to hide the whole reader card.
    /// </summary>
    private static StackPanel Section(Panel page, string title, string? description = null)
    {
        var stack = new StackPanel();
        var label = Text(title, 17);
        label.FontWeight = FontWeights.SemiBold;
        label.Margin = new Thickness(0, 0, 0, 13);
        stack.Children.Add(label);
        if (description is not null) Description(stack, description);
        page.Children.Add(new Border
        {
            Background = Paint("#191720"),
            BorderBrush = Paint("#2C2735"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(13),
            Padding = new Thickness(21),
            Margin = new Thickness(0, 0, 0, 18),
            Child = stack,
        });
        return stack;
    }

    /// <summary>
    /// Exceptions that the action throws synchronously are shown in ErrorStatus and do not reach
    /// the dispatcher. Primary buttons get the accent background and border. The button is returned
    /// so callers can restyle it or keep it, as the update buttons are kept.
    /// </summary>
    private Button ActionButton(Panel panel, string label, Action action, bool primary = false)
    {
        var button = new Button { Content = label, Margin = new Thickness(0, 0, 9, 9), HorizontalAlignment = HorizontalAlignment.Left };
        if (primary)
        {
            button.Background = Paint("#754BAF");
            button.BorderBrush = Paint("#A67CD7");
        }
        button.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception ex) { ErrorStatus.Text = ex.Message; }
        };
        panel.Children.Add(button);
        return button;
    }

    /// <summary>
    /// The CheckBox is not stored anywhere, so its value can only be changed through a page
    /// rebuild. While _suppressControls is set, both handlers do nothing.
    /// </summary>
    private void Toggle(Panel panel, string label, bool initial, Action<bool> update)
    {
        var box = new CheckBox { Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap }, IsChecked = initial };
        box.Checked += (_, _) => { if (!_suppressControls) { update(true); Apply(); } };
        box.Unchecked += (_, _) => { if (!_suppressControls) { update(false); Apply(); } };
        panel.Children.Add(box);
    }

    /// <summary>
    /// The label always follows the slider, including during suppressed programmatic changes. The
    /// settings callback and Apply run only for user changes. With the default format, 0.7 is shown
    /// as "70%". SmallChange is 1% of the range and LargeChange is 10%; for 0.1 to 0.65 that gives
    /// 0.0055 and 0.055.
    /// </summary>
    private Slider Range(Panel panel, string key, string label, double min, double max, double initial, Action<double> update, Func<double, string>? format = null)
    {
        format ??= value => $"{value * 100:0}%";
        var heading = new DockPanel();
        var valueLabel = Text(format(initial), 12, "#C6A7EE");
        valueLabel.Width = 65;
        valueLabel.TextAlignment = TextAlignment.Right;
        DockPanel.SetDock(valueLabel, Dock.Right);
        heading.Children.Add(valueLabel);
        heading.Children.Add(Text(label, 12, "#EDEBF5"));
        panel.Children.Add(heading);
        var slider = new Slider { Minimum = min, Maximum = max, Value = initial, SmallChange = (max - min) / 100, LargeChange = (max - min) / 10 };
        AutomationProperties.SetName(slider, label);
        slider.ValueChanged += (_, args) =>
        {
            valueLabel.Text = format(args.NewValue);
            if (!_suppressControls)
            {
                update(args.NewValue);
                Apply();
            }
        };
        // A second Range call with the same key replaces the earlier entry. The lyrics page
        // returns after its only "loffset" slider in each mode, so one build never registers that
        // key twice.
        _sliders[key] = slider;
        panel.Children.Add(slider);
        return slider;
    }

    /// <summary>
    /// Thumbnail surfaces are stopped before the lists are dropped, so old previews stop animating.
    /// All nine pages are then built again, and each build method replaces the control fields it
    /// owns. PageHost still holds the old page afterwards, which is why every caller follows with
    /// SelectPage.
    /// </summary>
    private void BuildPages()
    {
        foreach (var item in _thumbnails) item.surface.Stop();
        _thumbnails.Clear();
        _sliders.Clear();
        _pages.Clear();
        _pages["overview"] = BuildOverview();
        _pages["visualizer"] = BuildVisualizer();
        _pages["lyrics"] = BuildLyrics();
        _pages["background"] = BuildBackground();
        _pages["elements"] = BuildElements();
        _pages["audio"] = BuildAudio();
        _pages["system"] = BuildSystem();
        _pages["mouse"] = BuildMouse();
        _pages["performance"] = BuildPerformance();
    }

    /// <summary>
    /// _overviewTrack and _overviewLyrics start with placeholder text and are filled by
    /// UpdateStatus on every tick.
    /// </summary>
    private FrameworkElement BuildOverview()
    {
        var page = new StackPanel();
        var welcome = Section(page, "Dein Desktop. Im Takt deiner Musik.", "Lass Spotify oder einen Browser laufen. Wallpaper Music verbindet dein Cover, das Spektrum und verfügbare Songtexte mit deinem Hintergrund.");
        var actions = new WrapPanel();
        welcome.Children.Add(actions);
        ActionButton(actions, "Look auswählen", () => SelectPage("visualizer"), true);
        ActionButton(actions, "Songtext öffnen", () => SelectPage("lyrics"));

        var status = Section(page, "Deine Wiedergabe");
        _overviewTrack = Text("Warte auf Musik …", 19);
        status.Children.Add(_overviewTrack);
        _overviewLyrics = Text("", 12, "#AB96C2");
        _overviewLyrics.Margin = new(0, 12, 0, 0);
        status.Children.Add(_overviewLyrics);

        var quick = Section(page, "Alles an seinem Platz", "Visualizer, Songtext, Titel und Uhr lassen sich unabhängig bewegen. Wähle rechts unter der Vorschau das Element und ziehe es direkt an die gewünschte Stelle.");
        ActionButton(quick, "Elemente anpassen", () => SelectPage("elements"));

        var installation = Section(page, "Deine App bleibt bei dir", InstallationService.IsRunningInstalled ? "Installiert für dein Benutzerkonto. Der Autostart lässt sich unter System verwalten. Über das Symbol im Infobereich kommst du jederzeit zurück." : "Du testest die portable Version. Unter System kannst du sie mit Autostart installieren oder weiter ohne Installation verwenden.");
        ActionButton(installation, "System & Installation", () => SelectPage("system"));
        return page;
    }

    /// <summary>
    /// Builds one live thumbnail tile per style, plus colour controls, and size and position
    /// sliders that exist only in classic scene mode. In kinetic mode the page ends early with a
    /// link to the lyrics page, so "vsize", "vx" and "vy" are not registered then.
    /// </summary>
    private FrameworkElement BuildVisualizer()
    {
        var page = new StackPanel();
        var style = Section(page, "Dein Look", "Ring: einzelne Spektralstäbe. Halo: geschlossenes Lichtband. Jede Vorschau reagiert auf dein Audio und bleibt bei Stille stehen.");
        var gallery = new UniformGrid { Columns = 2 };
        style.Children.Add(gallery);
        (string id, string title, string subtitle)[] styles = [
            ("Bars", "Bars", "Klassisch & symmetrisch"),
            ("Mirror", "Mirror", "In beide Richtungen"),
            ("Blocks", "Blocks", "Kleine Lichtbausteine"),
            ("Ring", "Ring", "128 einzelne Spektralstäbe"),
            ("Halo", "Halo", "Ein fließender Lichtring"),
            ("Wave", "Waveform", "Die Welle deiner Musik"),
            ("Aurora", "Aurora", "Sanfte Spektrallandschaft"),
            ("Kinetic", "3D Songtext", "Große Wörter, Tiefe & Symbole"),
        ];
        foreach (var visual in styles)
        {
            // Thumbnails are not hit-testable, so clicks reach the surrounding RadioButton tile.
            // Each one gets the shared settings with its own style forced through WithStyle.
            var preview = new VisualizerSurface { Width = 320, Height = 140, Thumbnail = true, Audio = _audio, IsHitTestVisible = false };
            preview.SetSettings(_settings.WithStyle(visual.id));
            _thumbnails.Add((preview, visual.id));
            var content = new StackPanel();
            content.Children.Add(new Viewbox { Child = preview, Height = 88 });
            var title = Text(visual.title, 12);
            title.FontWeight = FontWeights.SemiBold;
            title.Margin = new(2, 8, 0, 2);
            content.Children.Add(title);
            content.Children.Add(Text(visual.subtitle, 10, "#9383A2"));
            // The Kinetic tile is checked only when SceneMode is "kinetic". Any other tile is
            // checked only when the mode is not kinetic and its id equals Style, so with "classic"
            // and "Halo" only the Halo tile starts checked. IsChecked is set before the Checked
            // handler is attached, so building the page raises no change.
            var tile = new RadioButton { GroupName = "VisualizerStyle", Content = content, IsChecked = visual.id == "Kinetic" ? _settings.SceneMode == "kinetic" : _settings.SceneMode != "kinetic" && _settings.Style == visual.id, Style = (Style)FindResource("StyleTile") };
            tile.Checked += (_, _) =>
            {
                // The comparison happens before SceneMode is written, so it tells whether the
                // scene mode flips between kinetic and classic, not merely whether the style
                // changed.
                var changed = _settings.SceneMode != (visual.id == "Kinetic" ? "kinetic" : "classic");
                _settings.SceneMode = visual.id == "Kinetic" ? "kinetic" : "classic";
                // Choosing Kinetic leaves Style as it was, so picking a spectrum tile later brings
                // the earlier style back. Kinetic also turns lyrics on, because that scene is
                // built from the song text.
                if (visual.id == "Kinetic") _settings.ShowLyrics = true;
                else _settings.Style = visual.id;
                // Only a mode flip changes which controls the visualizer and lyrics pages contain,
                // so only then are all pages rebuilt and this page shown again. A plain style
                // change just calls Apply.
                if (changed)
                {
                    BuildPages();
                    SelectPage("visualizer");
                }
                Apply();
            };
            gallery.Children.Add(tile);
        }

        var colors = Section(page, "Farben & Licht");
        var colorWrap = new WrapPanel();
        colors.Children.Add(colorWrap);
        (string hex, string label)[] palettes = [("#9B7BFF", "Nebula"), ("#F05A9D", "Rose"), ("#00D4B3", "Mint"), ("#77C9FF", "Ice"), ("#FF9E57", "Ember"), ("#C9C9DB", "Mono")];
        foreach (var palette in palettes)
        {
            // The palette's hex value is captured per button, so each button sets its own accent
            // colour. The text is drawn in that colour as a swatch.
            var button = ActionButton(colorWrap, palette.label, () => { _settings.AccentHex = palette.hex; Apply(); });
            button.Foreground = Paint(palette.hex);
        }
        Range(colors, "glow", "Leuchten", 0, 1, _settings.Glow, value => _settings.Glow = value);
        Range(colors, "opacity", "Deckkraft", 0, 1, _settings.Opacity, value => _settings.Opacity = value);
        Toggle(colors, "Leuchtenden Bildschirmrand anzeigen", _settings.ScreenGlow, value => _settings.ScreenGlow = value);

        // In kinetic mode the stage position is set from the lyrics page and by dragging in the
        // preview, so the spectrum size and position sliders are left out.
        if (_settings.SceneMode == "kinetic")
        {
            var scene = Section(page, "Deine Textbühne", "Wortwechsel, Farbe, Tiefe und Position stellst du unter Songtext ein. Dein bisheriger Spektrum-Stil bleibt für den Wechsel zurück erhalten.");
            ActionButton(scene, "3D Songtext konfigurieren", () => SelectPage("lyrics"), true);
            return page;
        }

        var layout = Section(page, "Größe & Position");
        Range(layout, "vsize", "Größe", 0.1, 0.65, _settings.Size, value => _settings.Size = value);
        Range(layout, "vx", "Horizontal", 0.05, 0.95, _settings.PositionX, value => _settings.PositionX = value);
        Range(layout, "vy", "Vertikal", 0.05, 0.95, _settings.PositionY, value => _settings.PositionY = value);
        return page;
    }

    /// <summary>
    /// Builds the mode selector, the kinetic stage options (kinetic mode only), the lyrics toggles
    /// and search/import actions, a hidden reader card, and then either only a timing slider
    /// (kinetic) or the full desktop lyrics layout sliders (classic).
    /// </summary>
    private FrameworkElement BuildLyrics()
    {
        var page = new StackPanel();
        var style = Section(page, "Songtext-Stil", "Laufende Zeilen oder eine Bühne mit großen 3D-Wörtern, leuchtenden Flächen und passenden Symbolen.");
        var modes = new ComboBox();
        modes.Items.Add(new ComboBoxItem { Content = "Laufende Zeilen", Tag = "classic" });
        modes.Items.Add(new ComboBoxItem { Content = "3D Songtext · animierte Wörter", Tag = "kinetic" });
        // The index is set before SelectionChanged is attached, so building the page does not
        // rebuild pages.
        modes.SelectedIndex = _settings.SceneMode == "kinetic" ? 1 : 0;
        modes.SelectionChanged += (_, _) =>
        {
            // Every choice rebuilds all pages, because the mode decides which sections this page
            // and the visualizer page have. ShowLyrics is turned on in both modes.
            _settings.SceneMode = ((ComboBoxItem)modes.SelectedItem).Tag.ToString()!;
            _settings.ShowLyrics = true;
            BuildPages();
            SelectPage("lyrics");
            Apply();
        };
        style.Children.Add(modes);

        if (_settings.SceneMode == "kinetic")
        {
            var scene = Section(page, "3D Songtext gestalten");
            // The lambdas capture this Kinetic object and change it in place, so Apply sees the
            // change through _settings.
            var kinetic = _settings.Kinetic;
            Toggle(scene, "Wörter einzeln animieren", kinetic.WordByWord, value => kinetic.WordByWord = value);
            Toggle(scene, "Passende Symbole anzeigen", kinetic.Symbols, value => kinetic.Symbols = value);
            Toggle(scene, "Leuchtende Wortflächen verwenden", kinetic.Panels, value => kinetic.Panels = value);
            Toggle(scene, "Songcover als Bühnenhintergrund", kinetic.CoverBackground, value => kinetic.CoverBackground = value);
            // UpdateStatus shows this line only in kinetic mode while the track has lyrics. It
            // then explains how word timing is derived.
            _kineticTiming = Text("", 11, "#B69ACF");
            _kineticTiming.Visibility = Visibility.Collapsed;
            scene.Children.Add(_kineticTiming);
            AddCursorColor(scene, "Text & Licht", kinetic.ColorHex, value => kinetic.ColorHex = value);
            Range(scene, "ksize", "Wortgröße", 0.1, 0.38, kinetic.Size, value => kinetic.Size = value);
            Range(scene, "kdepth", "Räumliche Tiefe", 0, 1, kinetic.Depth, value => kinetic.Depth = value);
            Range(scene, "kmotion", "Bewegungsstärke", 0, 1, kinetic.Motion, value => kinetic.Motion = value);

            Range(scene, "kwidth", "Bühnenbreite", 0.25, 0.95, kinetic.Width, value => kinetic.Width = value);
            Range(scene, "kx", "Bühne horizontal", 0.05, 0.95, kinetic.X, value => kinetic.X = value);
            Range(scene, "ky", "Bühne vertikal", 0.1, 0.9, kinetic.Y, value => kinetic.Y = value);
        }

        var lyricsSection = Section(page, "Songtext & Synchronisierung");
        _lyricsStatus = Text("", 12, "#B69ACF");
        _lyricsStatus.Visibility = Visibility.Collapsed;
        lyricsSection.Children.Add(_lyricsStatus);
        Toggle(lyricsSection, "Songtext auf dem Desktop anzeigen", _settings.ShowLyrics, value => _settings.ShowLyrics = value);
        Toggle(lyricsSection, "Im Client der aktuellen Zeile folgen", _followLyrics, value => _followLyrics = value);
        var lyricsActions = new WrapPanel { Margin = new(0, 12, 0, 0) };
        lyricsSection.Children.Add(lyricsActions);
        ActionButton(lyricsActions, "Passenden Songtext suchen …", OpenLyricsSearch);
        ActionButton(lyricsActions, "Songtext importieren …", ImportLyrics);

        var reader = Section(page, "Mit deiner Musik mitlesen");
        // Section returns the inner stack, and its Parent is the card Border, so the whole card
        // can be hidden while there are no lyrics.
        _lyricsReader = (FrameworkElement)reader.Parent;
        _lyricsReader.Visibility = Visibility.Collapsed;
        // The large top and bottom margins leave room above the first line and below the last, so
        // UpdateLyrics can scroll those lines toward the middle of the viewport.
        _lyricsLines = new StackPanel { Margin = new(6, 90, 8, 110) };
        _lyricsScroll = new ScrollViewer { Content = _lyricsLines, Height = 380, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        reader.Children.Add(_lyricsScroll);
        // The reader panel is new, so the cached lyrics state is cleared. That makes the next
        // UpdateLyrics fill the rows again instead of seeing unchanged lyrics.
        _shownLyrics = null;
        _shownPlain = "";

        if (_settings.SceneMode == "kinetic")
        {
            var kineticTiming = Section(page, "Synchronisierung");
            // The format writes an explicit sign, so 1.5 is shown as "+1.5 s" and zero as "0.0 s".
            Range(kineticTiming, "loffset", "Zeitkorrektur", -8, 8, _settings.LyricsOffset, value => _settings.LyricsOffset = value, value => $"{value:+0.0;-0.0;0.0} s");
            return page;
        }

        var layout = Section(page, "Songtext auf dem Desktop");
        Range(layout, "lx", "Horizontal", 0.02, 0.80, _settings.LyricsX, value => _settings.LyricsX = value);
        Range(layout, "ly", "Vertikal", 0.05, 0.80, _settings.LyricsY, value => _settings.LyricsY = value);
        Range(layout, "lwidth", "Breite", 0.15, 0.55, _settings.LyricsWidth, value => _settings.LyricsWidth = value);
        Range(layout, "lheight", "Höhe der laufenden Ansicht", 0.2, 0.7, _settings.LyricsHeight, value => _settings.LyricsHeight = value);
        Range(layout, "lsize", "Schriftgröße", 0.02, 0.075, _settings.LyricsSize, value => _settings.LyricsSize = value);
        Range(layout, "loffset", "Zeitkorrektur", -8, 8, _settings.LyricsOffset, value => _settings.LyricsOffset = value, value => $"{value:+0.0;-0.0;0.0} s");
        return page;
    }

    private FrameworkElement BuildBackground()
    {
        var page = new StackPanel();
        var images = Section(page, "Dein Hintergrundbild", "Wähle ein eigenes Bild oder den integrierten NASA-Planeten. Der Bass kann dein Bild sanft pulsieren lassen.");
        // With no stored path the label names the built-in image, which the "NASA-Planet" button
        // selects by clearing the path.
        _imageName = Text(string.IsNullOrEmpty(_settings.BackgroundImage) ? "NASA · Blue Marble" : System.IO.Path.GetFileName(_settings.BackgroundImage), 12, "#BCA6D1");
        images.Children.Add(_imageName);
        var row = new WrapPanel { Margin = new(0, 16, 0, 0) };
        images.Children.Add(row);
        ActionButton(row, "Bild auswählen", () =>
        {
            var path = PickFile("Hintergrundbild wählen", "Bilder|*.jpg;*.jpeg;*.png;*.bmp");
            if (path is null) return;
            // The setting keeps the path returned by BackgroundImageStore.Import, while the label
            // shows only the file name of the file the user picked.
            _settings.BackgroundImage = BackgroundImageStore.Import(path);
            _imageName.Text = System.IO.Path.GetFileName(path);
            Apply();
        }, true);
        ActionButton(row, "NASA-Planet", () => { _settings.BackgroundImage = ""; _imageName.Text = "NASA · Blue Marble"; Apply(); });

        images.Children.Add(Text("Bildanpassung", 12, "#EDEBF5"));
        var fit = new ComboBox { Margin = new(0, 10, 0, 10) };
        (string key, string label)[] fits = [
            ("stretch", "Strecken · ganzes Bild auf der gesamten Fläche"),
            ("contain", "Einpassen · ganzes Bild mit freien Rändern"),
            ("cover", "Ausfüllen · mit Beschnitt"),
        ];
        foreach (var option in fits) fit.Items.Add(new ComboBoxItem { Content = option.label, Tag = option.key });
        // If the stored fit matches no option, FindIndex returns -1 and the combo shows the first
        // entry. The setting itself changes only when the user picks one.
        fit.SelectedIndex = Math.Max(0, Array.FindIndex(fits, item => item.key == _settings.BackgroundFit));
        fit.SelectionChanged += (_, _) => { _settings.BackgroundFit = ((ComboBoxItem)fit.SelectedItem).Tag.ToString()!; Apply(); };
        images.Children.Add(fit);
        Description(images, "Strecken zeigt das komplette Bild über die volle Breite aller gewählten Displays. Proportionen können sich ändern. Einpassen erhält die Proportionen und lässt freie Ränder. Bei beiden bleibt das ganze Bild auch bei Musik sichtbar.");
        Range(images, "dim", "Abdunklung", 0, 0.85, _settings.Dim, value => _settings.Dim = value);
        Range(images, "motion", "Bass-Puls", 0, 1, _settings.Motion, value => _settings.Motion = value);

        var display = Section(page, "Bildschirm", "Panorama zeichnet eine durchgehende Ansicht über alle Displays. Die Vorschau zeigt dieselbe Fläche und die Monitorgrenzen. Die Anordnung folgt den Windows-Anzeigeeinstellungen.");
        var monitors = new ComboBox();
        List<(string key, string label)> options = [("primary", "Nur Hauptbildschirm"), ("all", "Panorama · alle Bildschirme")];
        // After the two fixed choices, each screen is listed with its device name as the key. The
        // stored Monitor value is therefore either "primary", "all" or a device name.
        options.AddRange(System.Windows.Forms.Screen.AllScreens.Select(screen => (screen.DeviceName, $"{screen.DeviceName} · {screen.Bounds.Width} × {screen.Bounds.Height}")));
        foreach (var option in options) monitors.Items.Add(new ComboBoxItem { Content = option.label, Tag = option.key });
        // A stored device name that is no longer connected matches nothing, so the combo falls
        // back to showing "primary" without changing the setting.
        monitors.SelectedIndex = Math.Max(0, options.FindIndex(option => option.key == _settings.Monitor));
        monitors.SelectionChanged += (_, _) =>
        {
            _settings.Monitor = ((ComboBoxItem)monitors.SelectedItem).Tag.ToString()!;
            Apply();
            // When the wallpaper is enabled, it is activated again after the monitor changes, in
            // addition to the settings update that Apply sends.
            if (_settings.Enabled) _visualizer.ActivateWallpaper();
        };
        display.Children.Add(monitors);
        Description(display, "Für das ganze Bild auf drei Displays: Panorama wählen und die Bildanpassung auf Strecken stellen. Die Monitorlinien erscheinen nur im Menü.");

        var center = Section(page, "Bild in der Ringmitte");
        Toggle(center, "Automatisch das Cover des Songs verwenden", _settings.AutoCover, value => _settings.AutoCover = value);
        var replacement = new WrapPanel { Margin = new(0, 12, 0, 0) };
        center.Children.Add(replacement);
        ActionButton(replacement, "Ersatzbild auswählen", () =>
        {
            var path = PickFile("Ersatzbild für die Ringmitte", "Bilder|*.jpg;*.jpeg;*.png;*.bmp");
            // Unlike the background image, the centre image setting stores the picked path as it
            // is.
            if (path is not null) { _settings.CenterImage = path; Apply(); }
        });
        ActionButton(replacement, "Ersatzbild entfernen", () => { _settings.CenterImage = ""; Apply(); });
        return page;
    }

    /// <summary>
    /// The slider keys tx/ty and cx/cy follow the "prefix + x/y" pattern that SetPlacement uses to
    /// move sliders when elements are dragged in the preview.
    /// </summary>
    private FrameworkElement BuildElements()
    {
        var page = new StackPanel();
        var track = Section(page, "Songtitel & Interpret", "Die Beschriftung unten ist unabhängig vom Liedtext. Verschiebe sie hier oder direkt in der Vorschau.");
        Toggle(track, "Songtitel und Interpret anzeigen", _settings.ShowTrackInfo, value => _settings.ShowTrackInfo = value);
        Range(track, "tx", "Horizontal", 0.02, 0.85, _settings.TrackX, value => _settings.TrackX = value);
        Range(track, "ty", "Vertikal", 0.05, 0.95, _settings.TrackY, value => _settings.TrackY = value);
        Range(track, "tsize", "Schriftgröße", 0.012, 0.055, _settings.TrackSize, value => _settings.TrackSize = value);

        var clock = Section(page, "Desktop-Uhr");
        Toggle(clock, "Uhr anzeigen", _settings.ShowClock, value => _settings.ShowClock = value);
        Range(clock, "cx", "Horizontal", 0.02, 0.93, _settings.ClockX, value => _settings.ClockX = value);
        Range(clock, "cy", "Vertikal", 0.02, 0.92, _settings.ClockY, value => _settings.ClockY = value);
        Range(clock, "csize", "Größe", 0.018, 0.075, _settings.ClockSize, value => _settings.ClockSize = value);

        var lyrics = Section(page, "Laufende Liedtexte");
        Description(lyrics, "Die laufende Ansicht und ihre Position, Schriftgröße sowie Zeitkorrektur findest du auf der Songtext-Seite.");
        ActionButton(lyrics, "Songtext einstellen", () => SelectPage("lyrics"));
        return page;
    }

    /// <summary>
    /// Lists "auto" followed by the known source presets. Only a process name or "auto" is stored.
    /// The status text and level meter are refreshed by UpdateStatus.
    /// </summary>
    private FrameworkElement BuildAudio()
    {
        var page = new StackPanel();
        var audio = Section(page, "Nur deine Musik-App", "Der Visualizer erfasst ausschließlich die gewählte App. Discord, Teams, Zoom und andere Programme werden nicht beigemischt. Das Mikrofon wird nicht geöffnet.");
        var source = new ComboBox();
        source.Items.Add(new ComboBoxItem { Content = "Automatisch · laufende Musik-App", Tag = "auto" });
        foreach (var preset in AudioSourcePolicy.Sources)
            source.Items.Add(new ComboBoxItem { Content = preset.Label, Tag = preset.ProcessName });
        // Index 0 is taken by "auto", so the preset index is shifted by one. A stored process name
        // missing from the presets gives -1 + 1 = 0, so "auto" is shown.
        source.SelectedIndex = _settings.AudioSource == "auto" ? 0 : Math.Max(0, Array.FindIndex(AudioSourcePolicy.Sources, item => item.ProcessName == _settings.AudioSource) + 1);
        source.SelectionChanged += (_, _) => { _settings.AudioSource = ((ComboBoxItem)source.SelectedItem).Tag.ToString()!; Apply(); };
        audio.Children.Add(source);
        Description(audio, "Für Browsermusik einen Browser ohne Anruf-Tabs verwenden: Musik und Webanrufe im selben Browserprozess lassen sich nicht sicher trennen. Falls die Quelle nicht verfügbar ist, bleibt der Visualizer still.");
        _audioStatus = Text(_audio.Status, 12, "#AA96BE");
        audio.Children.Add(_audioStatus);
        _audioMeter = new ProgressBar { Height = 8, Maximum = 1, Background = Paint("#33283F"), Foreground = Paint("#B48DE9"), BorderThickness = new(0), Margin = new(0, 17, 0, 8) };
        audio.Children.Add(_audioMeter);

        var sound = Section(page, "So reagiert der Visualizer", "Tiefe Töne sind in Musik meist lauter. Die neue Gewichtung macht auch Mitten und Höhen sichtbar; die symmetrische Anordnung verteilt sie auf beide Seiten.");
        Toggle(sound, "Spektrum symmetrisch anordnen", _settings.SymmetricSpectrum, value => _settings.SymmetricSpectrum = value);
        Toggle(sound, "Ausgewogene Darstellung mit gemeinsamem Bass-Puls", _settings.BalancedSpectrum, value => _settings.BalancedSpectrum = value);
        // Sensitivity is stored as an int, so the cast drops the fraction: a slider value of 150.7
        // is stored as 150.
        Range(sound, "sensitivity", "Empfindlichkeit", 50, 300, _settings.Sensitivity, value => _settings.Sensitivity = (int)value, value => $"{value:0}%");
        Range(sound, "smoothing", "Glättung", 0, 1, _settings.Smoothing, value => _settings.Smoothing = value);
        return page;
    }

    /// <summary>
    /// Builds the cursor page. The settings live in the nested Mouse object, which every lambda
    /// here changes in place. The text box and the slider for the hide delay are kept in sync in
    /// both directions, and a click on the enlarged sample sets the hotspot.
    /// </summary>
    private FrameworkElement BuildMouse()
    {
        var mouse = _settings.Mouse;
        var page = new StackPanel();

        var appearance = Section(page, "Dein Mauszeiger", "Gestalte deinen Zeiger für Windows. Textauswahl und Größenänderung behalten ihre gewohnten Formen.");
        Toggle(appearance, "Eigenen Mauszeiger verwenden", mouse.Enabled, value => mouse.Enabled = value);
        Toggle(appearance, "Design auch für Links verwenden", mouse.ReplaceHand, value => mouse.ReplaceHand = value);
        _cursorStatus = Text(_cursor?.Status ?? "Vorschau · Änderungen werden beim Aktivieren angewandt", 12, "#B69ACF");
        appearance.Children.Add(_cursorStatus);

        var hide = Section(page, "Bei Ruhe unsichtbar", "Nach der gewählten Zeit ohne Mausbewegung verschwindet der Zeiger. Sobald du die Maus bewegst, ist er wieder da. Tastatureingaben und Mausklicks allein blenden ihn nicht ein.");
        Toggle(hide, "Mauszeiger automatisch ausblenden", mouse.AutoHide, value => mouse.AutoHide = value);
        var delay = new TextBox { Text = mouse.HideAfterSeconds.ToString("0.#"), Width = 85, VerticalContentAlignment = VerticalAlignment.Center, Margin = new(0, 0, 12, 0) };
        AutomationProperties.SetName(delay, "Ruhezeit in Sekunden");
        // The slider rounds the delay to one decimal and writes it into the text box, so both
        // controls show the same value.
        Range(hide, "mouseDelay", "Ausblenden nach", 0.5, 120, mouse.HideAfterSeconds, value =>
        {
            mouse.HideAfterSeconds = Math.Round(value, 1);
            delay.Text = mouse.HideAfterSeconds.ToString("0.#");
        }, value => $"{value:0.#} s");
        var delayRow = new WrapPanel { Margin = new(0, 0, 0, 12) };
        hide.Children.Add(delayRow);
        delayRow.Children.Add(delay);
        delayRow.Children.Add(new TextBlock { Text = "Sekunden", VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 12, 9) });
        // Replacing '.' with ',' before parsing with de-DE lets "2.5" and "2,5" both read as 2.5.
        // Values outside 0.5 to 120, the same bounds as the slider, or not finite are rejected
        // with a message and nothing is stored.
        void ApplyDelay()
        {
            if (!double.TryParse(delay.Text.Replace('.', ','), NumberStyles.Float, CultureInfo.GetCultureInfo("de-DE"), out var seconds) || !double.IsFinite(seconds) || seconds is < 0.5 or > 120)
            {
                ErrorStatus.Text = "Bitte eine Ruhezeit zwischen 0,5 und 120 Sekunden eingeben.";
                return;
            }
            mouse.HideAfterSeconds = Math.Round(seconds, 1);
            // The slider is moved under suppression, so its handler only updates its label and
            // does not round and store the value a second time. Apply then runs once.
            _suppressControls = true;
            _sliders["mouseDelay"].Value = mouse.HideAfterSeconds;
            _suppressControls = false;
            Apply();
        }
        ActionButton(delayRow, "Übernehmen", ApplyDelay);
        delay.KeyDown += (_, args) =>
        {
            if (args.Key == Key.Enter)
            {
                ApplyDelay();
                // Marking Enter as handled keeps the key press from going further once the value
                // has been applied.
                args.Handled = true;
            }
        };
        Description(hide, "Funktioniert auch mit dem normalen Windows-Zeiger. Design und Ausblenden laufen bei geschlossenem Client weiter.");
        ActionButton(hide, "Windows-Zeiger wiederherstellen", RestoreMouse);

        var image = Section(page, "Form & Bild");
        var shape = new ComboBox { Margin = new(0, 0, 0, 0) };
        (string key, string label)[] shapes = [("arrow", "Pfeil"), ("ring", "Ring"), ("cross", "Fadenkreuz"), ("dot", "Punkt"), ("image", "Eigenes Bild")];
        foreach (var entry in shapes) shape.Items.Add(new ComboBoxItem { Content = entry.label, Tag = entry.key });
        shape.SelectedIndex = Math.Max(0, Array.FindIndex(shapes, item => item.key == mouse.Shape));
        image.Children.Add(shape);
        shape.SelectionChanged += (_, _) =>
        {
            mouse.Shape = ((ComboBoxItem)shape.SelectedItem).Tag.ToString()!;
            // A new shape resets the hotspot: the arrow uses a point near its upper left tip (0.1,
            // 0.08), every other shape uses the centre. SyncMouseHotspot then moves the two
            // hotspot sliders to match.
            mouse.HotspotX = mouse.Shape == "arrow" ? 0.1 : 0.5;
            mouse.HotspotY = mouse.Shape == "arrow" ? 0.08 : 0.5;
            SyncMouseHotspot();
            Apply();
        };
        _cursorFile = Text(string.IsNullOrEmpty(mouse.ImagePath) ? "PNG mit Transparenz eignet sich besonders gut." : System.IO.Path.GetFileName(mouse.ImagePath), 11, "#A994BE");
        _cursorFile.Margin = new(0, 12, 0, 12);
        image.Children.Add(_cursorFile);
        var files = new WrapPanel();
        image.Children.Add(files);
        ActionButton(files, "Eigenes Bild auswählen", () =>
        {
            var path = PickFile("Bild für deinen Mauszeiger wählen", "Bilder|*.png;*.jpg;*.jpeg;*.bmp");
            if (path is null) return;
            // The setting keeps the path that CursorArtwork.Import returns. Selecting index 4, the
            // "image" entry, runs the shape handler only if the index actually changes; that
            // handler stores the shape and centres the hotspot. Apply afterwards runs in both
            // cases.
            mouse.ImagePath = CursorArtwork.Import(path);
            _cursorFile.Text = System.IO.Path.GetFileName(path);
            shape.SelectedIndex = 4;
            Apply();
        }, true);
        // The size is rounded to whole pixels, so 31.6 is stored as 32.
        Range(image, "mouseSize", "Größe", 16, 128, mouse.Size, value => mouse.Size = (int)Math.Round(value), value => $"{value:0} px");
        AddCursorColor(image, "Füllfarbe", mouse.ColorHex, value => mouse.ColorHex = value);
        AddCursorColor(image, "Kontur", mouse.OutlineHex, value => mouse.OutlineHex = value);

        var anchor = Section(page, "Klickpunkt festlegen", "Der rote Punkt ist die exakte Klickposition. Klicke in die vergrößerte Vorschau, um ihn zu verschieben. Die Markierung erscheint nur hier.");
        // The image is not hit-testable and neither is the hotspot marker, so clicks fall through
        // to the canvas below them.
        _cursorImage = new Image { Width = 180, Height = 180, Stretch = Stretch.Uniform, IsHitTestVisible = false };
        _cursorHotspot = new Ellipse
        {
            Width = 10,
            Height = 10,
            Stroke = Brushes.White,
            StrokeThickness = 1.5,
            Fill = Paint("#FF5B75"),
            IsHitTestVisible = false,
        };
        _cursorArtworkKey = "";
        var sample = new Canvas { Width = 180, Height = 180, Background = Paint("#292330"), ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 0, 0, 16) };
        sample.Children.Add(_cursorImage);
        sample.Children.Add(_cursorHotspot);
        sample.MouseLeftButtonDown += (_, args) =>
        {
            var at = args.GetPosition(sample);
            // The click position is turned into a fraction of the canvas and clamped to 0..1. On
            // the 180-unit sample, a click at (90, 45) sets the hotspot to (0.5, 0.25).
            mouse.HotspotX = Math.Clamp(at.X / sample.ActualWidth, 0, 1);
            mouse.HotspotY = Math.Clamp(at.Y / sample.ActualHeight, 0, 1);
            SyncMouseHotspot();
            Apply();
        };
        anchor.Children.Add(sample);

        Range(anchor, "mouseX", "Klickpunkt horizontal", 0, 1, mouse.HotspotX, value => mouse.HotspotX = value);
        Range(anchor, "mouseY", "Klickpunkt vertikal", 0, 1, mouse.HotspotY, value => mouse.HotspotY = value);
        UpdateMousePreview();
        return page;
    }

    /// <summary>
    /// Adds a hex text box and five swatches. Only text that CursorSettings.ValidColor accepts is
    /// passed to update and Apply, so partial input while typing is ignored. A swatch only replaces
    /// the text, and its value goes through the same check. Both the cursor colours and the kinetic
    /// text colour use this helper.
    /// </summary>
    private void AddCursorColor(Panel panel, string label, string initial, Action<string> update)
    {
        panel.Children.Add(Text(label, 12, "#EDEBF5"));
        var row = new WrapPanel { Margin = new(0, 9, 0, 15) };
        panel.Children.Add(row);
        // MaxLength 7 fits a "#RRGGBB" value.
        var input = new TextBox { Text = initial, Width = 103, MaxLength = 7, VerticalContentAlignment = VerticalAlignment.Center, Margin = new(0, 0, 8, 0) };
        AutomationProperties.SetName(input, label + " als Hex-Farbe");
        row.Children.Add(input);
        input.TextChanged += (_, _) =>
        {
            if (!CursorSettings.ValidColor(input.Text)) return;
            update(input.Text);
            Apply();
        };
        foreach (var color in new[] { "#B992FF", "#FF74BE", "#59DDFC", "#FFFFFF", "#15131D" })
        {
            var swatch = new Button { Width = 28, Height = 28, Background = Paint(color), BorderBrush = Paint("#70617E"), Margin = new(0, 0, 5, 0), Padding = new(0), ToolTip = color };
            AutomationProperties.SetName(swatch, label + " " + color);
            swatch.Click += (_, _) => input.Text = color;
            row.Children.Add(swatch);
        }
    }

    /// <summary>
    /// TryGetValue is used so the call does nothing when the hotspot sliders are missing.
    /// Suppression stops the sliders from writing the same values back and calling Apply.
    /// </summary>
    private void SyncMouseHotspot()
    {
        _suppressControls = true;
        if (_sliders.TryGetValue("mouseX", out var x)) x.Value = _settings.Mouse.HotspotX;
        if (_sliders.TryGetValue("mouseY", out var y)) y.Value = _settings.Mouse.HotspotY;
        _suppressControls = false;
    }

    /// <summary>
    /// The render key leaves out size and hotspot, so moving the hotspot only repositions the
    /// marker. If rendering throws, the preview shows no image instead of passing the error on.
    /// </summary>
    private void UpdateMousePreview()
    {
        var mouse = _settings.Mouse;
        var key = $"{mouse.Shape}|{mouse.ImagePath}|{mouse.ColorHex}|{mouse.OutlineHex}";
        if (key != _cursorArtworkKey)
        {
            _cursorArtworkKey = key;
            try { _cursorImage.Source = CursorArtwork.Render(mouse, 180); }
            catch { _cursorImage.Source = null; }
        }
        // A hotspot fraction from 0 to 1 maps onto pixels 0 to 179. The 5 subtracted centres the
        // 10-unit marker, so 0.5 puts its left edge at 84.5 and its centre at 89.5.
        Canvas.SetLeft(_cursorHotspot, _settings.Mouse.HotspotX * 179 - 5);
        Canvas.SetTop(_cursorHotspot, _settings.Mouse.HotspotY * 179 - 5);
    }

    /// <summary>
    /// Turns off both the custom cursor and auto-hide and applies that to the cursor service
    /// straight away. It also saves at once instead of waiting for the debounce timer. The pages
    /// are rebuilt so the toggles show the new state, and the mouse page is selected only once the
    /// window has finished construction.
    /// </summary>
    internal void RestoreMouse()
    {
        _settings.Mouse.Enabled = false;
        _settings.Mouse.AutoHide = false;
        _cursor?.Apply(_settings.Mouse);
        Save();
        BuildPages();
        if (_ready) SelectPage("mouse");
    }

    /// <summary>
    /// Builds the update controls, installation and autostart controls, shortcuts to the background
    /// switches and the reset action. Which install buttons exist depends on the installation state
    /// at build time.
    /// </summary>
    private FrameworkElement BuildSystem()
    {
        var page = new StackPanel();
        var updates = Section(page, "Updates", "Neue Versionen direkt in der App installieren. Dein Hintergrund, deine Bilder und deine Einstellungen bleiben erhalten.");
        Description(updates, "Deine Version: " + UpdateProtocol.VersionText);
        _updateStatus = Text(_updates?.Status ?? "Updates über updates.example", 13, "#C6A7EE");
        updates.Children.Add(_updateStatus);
        _updateNotes = Text("", 12, "#C6BED0");
        _updateNotes.Margin = new(0, 12, 0, 12);
        updates.Children.Add(_updateNotes);
        _updateProgress = new ProgressBar { Height = 5, Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed, Margin = new(0, 0, 0, 14), Foreground = Paint("#B58DEB") };
        updates.Children.Add(_updateProgress);
        var updateButtons = new WrapPanel { Margin = new(0, 14, 0, 0) };
        updates.Children.Add(updateButtons);
        // RunUpdateAction catches failures that happen after the first await, which the try in
        // ActionButton cannot see.
        _checkUpdate = ActionButton(updateButtons, "Nach Updates suchen", () => RunUpdateAction(async () => { if (_updates != null) await _updates.CheckAsync(); }));
        _installUpdate = ActionButton(updateButtons, "Update installieren", () => RunUpdateAction(async () =>
        {
            // The settings are saved before the download and install start, so the current state
            // is on disk before the installer runs.
            Save();
            if (_updates != null) await _updates.DownloadAndInstallAsync();
        }), true);
        _cancelUpdate = ActionButton(updateButtons, "Download abbrechen", () => _updates?.CancelDownload());
        Toggle(updates, "Automatisch nach Updates suchen und benachrichtigen", _settings.AutoCheckUpdates, value => _settings.AutoCheckUpdates = value);
        Description(updates, "Prüfung beim Start und alle sechs Stunden. Herunterladen und Installieren beginnen erst nach deinem Klick. Für die direkte Aktualisierung muss die App fest installiert sein.");

        var installation = Section(page, "Installation & Autostart");
        _systemStatus = Text(InstallationService.IsRunningInstalled ? "Fest installiert für dein Benutzerkonto" : "Portabler Testmodus · keine Installation erforderlich", 13, "#BBA4D5");
        installation.Children.Add(_systemStatus);
        // The autostart box can only be changed when the app is installed. Click is used instead
        // of Checked, so setting IsChecked here does not call SetAutoStart.
        var autoStart = new CheckBox { Content = "Beim Anmelden automatisch im Hintergrund starten", IsChecked = InstallationService.AutoStartEnabled, IsEnabled = InstallationService.IsInstalled, Margin = new(0, 17, 0, 15) };
        autoStart.Click += (_, _) =>
        {
            try { InstallationService.SetAutoStart(autoStart.IsChecked == true); }
            catch (Exception ex) { ErrorStatus.Text = ex.Message; }
        };
        installation.Children.Add(autoStart);
        var installButtons = new WrapPanel();
        installation.Children.Add(installButtons);
        // Starts the current executable again with "--install" after saving. The uninstall button
        // instead starts the installed executable with "--uninstall".
        if (!InstallationService.IsRunningInstalled) ActionButton(installButtons, "Fest installieren", () =>
        {
            Save();
            InstallationService.Start(Environment.ProcessPath, ["--install"]);
        }, true);
        if (InstallationService.IsInstalled) ActionButton(installButtons, "Deinstallieren …", () => InstallationService.Start(InstallationService.InstalledExe, ["--uninstall"]));
        Description(installation, "Die feste App liegt in deinem Benutzerkonto, erscheint im Startmenü und unter Windows → Installierte Apps. Der portable Modus bleibt ohne Autostart nutzbar.");
        if (!InstallationService.HasWebView2Runtime) ActionButton(installation, "Microsoft WebView2 herunterladen", InstallationService.OpenWebView2Download);

        var performanceShortcut = Section(page, "Hintergrund");
        ActionButton(performanceShortcut, "Grafik & Leistung einstellen", () => SelectPage("performance"));
        Toggle(performanceShortcut, "Animierten Hintergrund aktivieren", _settings.Enabled, value => _settings.Enabled = value);
        Toggle(performanceShortcut, "Animation pausieren", _settings.Paused, value => _settings.Paused = value);

        var reset = Section(page, "Darstellung zurücksetzen");
        Description(reset, "Setzt Positionen, Größen und den Visualizer zurück. Dein gewähltes Hintergrundbild und eigene Liedtexte bleiben erhalten.");
        ActionButton(reset, "Darstellung zurücksetzen", Reset);
        return page;
    }

    /// <summary>
    /// Runs on the UI thread; calls from other threads are queued to the dispatcher and return. The
    /// install button is shown only when a release is available, and it is enabled only when no
    /// operation is busy and the app runs installed. The cancel button and progress bar are shown
    /// only while downloading.
    /// </summary>
    private void UpdateUpdateControls()
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(UpdateUpdateControls); return; }
        _updateStatus.Text = _updates?.Status ?? "Updates über updates.example";
        _updateNotes.Text = _updates?.Notes ?? "";
        _updateNotes.Visibility = string.IsNullOrWhiteSpace(_updateNotes.Text) ? Visibility.Collapsed : Visibility.Visible;
        var release = _updates?.Available;
        var busy = _updates?.Busy ?? false;
        var downloading = _updates?.Downloading ?? false;
        _checkUpdate.IsEnabled = _updates != null && !busy;
        _installUpdate.Visibility = release == null ? Visibility.Collapsed : Visibility.Visible;
        _installUpdate.Content = release == null ? "Update installieren" : "Version " + release.Version + " installieren";
        _installUpdate.IsEnabled = !busy && InstallationService.IsRunningInstalled;
        _cancelUpdate.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
        _updateProgress.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
        _updateProgress.Value = _updates?.Progress ?? 0;
        UpdateNotice.Visibility = release == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Updates_Click(object sender, RoutedEventArgs e) => ShowUpdates();

    /// <summary>
    /// This method is async void, so an exception after an await would otherwise surface on the
    /// dispatcher. Here every failure ends up in ErrorStatus with the update prefix.
    /// </summary>
    private async void RunUpdateAction(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { ErrorStatus.Text = "Update nicht abgeschlossen: " + ex.Message; }
    }

    /// <summary>
    /// Brings the window back and opens the system page, then refreshes the update controls at once
    /// instead of waiting for the next status tick.
    /// </summary>
    internal void ShowUpdates()
    {
        ShowDashboard();
        SelectPage("system");
        UpdateUpdateControls();
    }

    /// <summary>
    /// Normalize runs after each change to the performance settings, and then the profile is marked
    /// "custom", because a hand-picked value no longer matches a named preset.
    /// </summary>
    private void ChangePerformance(Action update)
    {
        update();
        _settings.Performance.Normalize();
        _settings.Performance.Profile = "custom";
        Apply();
    }

    /// <summary>
    /// Builds the profile presets, the renderer choice, the quality, resolution, frame rate and
    /// texture limits, the idle options and the live resource readout. Presets rebuild all pages so
    /// every control shows the values the preset set.
    /// </summary>
    private FrameworkElement BuildPerformance()
    {
        var page = new StackPanel();
        var performance = _settings.Performance;

        var profile = Section(page, "Dein Leistungsprofil", "Sparsam: 20 FPS / 65% Auflösung · Ausgewogen: 30 FPS / 85% · Hohe Qualität: 60 FPS / volle Auflösung.");
        _performanceProfile = Text("", 12, "#C6A7EE");
        profile.Children.Add(_performanceProfile);
        var profiles = new WrapPanel { Margin = new(0, 12, 0, 0) };
        profile.Children.Add(profiles);
        foreach (var entry in new (string key, string label)[] { ("eco", "Sparsam"), ("balanced", "Ausgewogen"), ("quality", "Hohe Qualität") })
            ActionButton(profiles, entry.label, () =>
            {
                // Rebuilding after the preset is applied makes the newly active profile button the
                // highlighted one, because the primary styling is decided at build time.
                PerformanceSettings.ApplyPreset(_settings, entry.key);
                BuildPages();
                SelectPage("performance");
                Apply();
            }, entry.key == performance.Profile);

        var rendering = Section(page, "CPU oder GPU", "GPU nutzt Hardwarebeschleunigung. CPU rendert die Desktop-Szene per Software und kann den Prozessor stärker belasten. RAM ist Arbeitsspeicher und kein eigener Rechenmodus.");
        var renderer = new ComboBox();
        renderer.Items.Add(new ComboBoxItem { Content = "GPU · Hardwarebeschleunigung (empfohlen)", Tag = "gpu" });
        renderer.Items.Add(new ComboBoxItem { Content = "CPU · Software-Rendering", Tag = "cpu" });
        renderer.SelectedIndex = performance.Renderer == "cpu" ? 1 : 0;
        renderer.SelectionChanged += (_, _) =>
        {
            performance.Renderer = ((ComboBoxItem)renderer.SelectedItem).Tag.ToString()!;
            Apply();
        };
        rendering.Children.Add(renderer);
        _rendererStatus = Text("", 12, "#A994BE");
        _rendererStatus.Margin = new(0, 12, 0, 12);
        rendering.Children.Add(_rendererStatus);
        _applyRenderer = new Button { Content = "Grafikmodus anwenden", HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 0, 0, 12) };
        // Saves, then disables the button before restarting the renderer. UpdateStatus enables it
        // again once the visualizer is not busy and either has a pending renderer change or is not
        // ready.
        _applyRenderer.Click += async (_, _) =>
        {
            Save();
            _applyRenderer.IsEnabled = false;
            try { await _visualizer.RestartRendererAsync(); }
            catch (Exception ex) { ErrorStatus.Text = ex.Message; }
        };
        rendering.Children.Add(_applyRenderer);
        Description(rendering, "Der Button startet nur die Darstellung neu. Die Bildausgabe von Windows kann auch im CPU-Modus weiterhin die GPU nutzen.");

        var quality = Section(page, "Bildqualität & Bildrate");
        var qualityCombo = new ComboBox();
        foreach (var item in new (string key, string label)[] { ("low", "Niedrig · weniger Leuchteffekte und Details"), ("balanced", "Ausgewogen"), ("high", "Hoch · volle Effektdetails") })
            qualityCombo.Items.Add(new ComboBoxItem { Content = item.label, Tag = item.key });
        // Any quality value other than "low" or "high" is shown as the middle entry, "balanced".
        qualityCombo.SelectedIndex = performance.Quality == "low" ? 0 : performance.Quality == "high" ? 2 : 1;
        qualityCombo.SelectionChanged += (_, _) => ChangePerformance(() => performance.Quality = ((ComboBoxItem)qualityCombo.SelectedItem).Tag.ToString()!);
        quality.Children.Add(qualityCombo);
        // The render scale marks the profile "custom" directly and does not go through
        // ChangePerformance, so Normalize does not run for it.
        Range(quality, "renderScale", "Renderauflösung", 0.5, 1.0, performance.RenderScale, value => { performance.RenderScale = value; performance.Profile = "custom"; });
        var fpsCombo = new ComboBox();
        var fpsOptions = new[] { 15, 20, 30, 60, 90, 120 };
        foreach (var fps in fpsOptions) fpsCombo.Items.Add(new ComboBoxItem { Content = $"Maximal {fps} FPS", Tag = fps });
        // A frame rate that is not in the list shows as the first option, 15 FPS, until the user
        // picks one.
        fpsCombo.SelectedIndex = Math.Max(0, Array.IndexOf(fpsOptions, _settings.FramesPerSecond));
        fpsCombo.SelectionChanged += (_, _) => ChangePerformance(() => _settings.FramesPerSecond = (int)((ComboBoxItem)fpsCombo.SelectedItem).Tag);
        quality.Children.Add(fpsCombo);
        Description(quality, "Das FPS-Limit ist eine Obergrenze; Monitor und Hardware bestimmen die erreichbare Bildrate. Niedrigere Renderauflösung spart Rechenleistung auf allen Bildschirmen.");

        var memory = Section(page, "RAM & Bildspeicher", "Kleinere Hintergrundbilder benötigen weniger RAM und Grafikspeicher. Windows verwaltet die tatsächliche Belegung; dies ist keine feste RAM-Zuteilung.");
        var texture = new ComboBox();
        var limits = new[] { 1024, 2048, 4096 };
        foreach (var limit in limits) texture.Items.Add(new ComboBoxItem { Content = limit == 2048 ? "Ausgewogen · bis 2048 Pixel" : limit == 1024 ? "Sparsam · Bilder bis 1024 Pixel" : "Hohe Bildqualität · bis 4096 Pixel", Tag = limit });
        // A texture limit that is not in the list shows as the first option, 1024.
        texture.SelectedIndex = Math.Max(0, Array.IndexOf(limits, performance.TextureLimit));
        texture.SelectionChanged += (_, _) => ChangePerformance(() => performance.TextureLimit = (int)((ComboBoxItem)texture.SelectedItem).Tag);
        memory.Children.Add(texture);

        var idle = Section(page, "Automatisch entlasten");
        Toggle(idle, "Bei ruhender Wiedergabe auf 5 FPS reduzieren", performance.ReduceWhenIdle, value => { performance.ReduceWhenIdle = value; performance.Profile = "custom"; });
        Toggle(idle, "Bei vollständig verdecktem Hintergrund pausieren", performance.PauseFullscreen, value => { performance.PauseFullscreen = value; performance.Profile = "custom"; });
        Description(idle, "Vollbildpause ist optional. Sie gilt nur, wenn ein Vollbildfenster die gesamte gewählte Wallpaper-Fläche verdeckt. Maximierte normale Fenster und Vollbild auf einem anderen Monitor halten den Hintergrund nicht an.");

        var resources = Section(page, "Hardware & aktuelle Auslastung");
        // Lists the logical processor count and the graphics adapters. When none are reported,
        // DefaultIfEmpty inserts a single generic label.
        Description(resources, $"{Environment.ProcessorCount} logische CPU-Kerne\nGrafik: {string.Join(" · ", PerformanceMonitor.GraphicsAdapters().DefaultIfEmpty("Windows-Standardgrafik"))}");
        _resourceUsage = Text("Auslastung wird gemessen …", 13, "#C6A7EE");
        resources.Children.Add(_resourceUsage);
        _resourceBreakdown = Text("", 12, "#C6BED0");
        _resourceBreakdown.Margin = new(0, 12, 0, 10);
        resources.Children.Add(_resourceBreakdown);
        _resourceProcesses = Text("", 11, "#A994BE");
        _resourceProcesses.Margin = new(0, 10, 0, 10);
        resources.Children.Add(new Expander { Header = "Enthaltene Prozesse anzeigen", Content = _resourceProcesses });
        Description(resources, "RAM zählt privat belegten Arbeitsspeicher von Client, WebView2 und Hilfsprozessen. Der Task-Manager kann WebView2 separat gruppieren; über die PIDs sind die Werte vergleichbar. CPU wird über etwa eine Sekunde gemittelt und kann wegen Messzeitpunkt und Windows-Messverfahren abweichen.");
        Description(resources, "Die GPU-Zuordnung für den Renderer entscheidet Windows. Eine bestimmte Grafikkarte kannst du in den Windows-Grafikeinstellungen zuweisen.");
        // UseShellExecute is needed so that the ms-settings URI is opened by the shell instead of
        // being started as an executable.
        ActionButton(resources, "Windows-Grafikeinstellungen öffnen", () => Process.Start(new ProcessStartInfo("ms-settings:display-advancedgraphics") { UseShellExecute = true }));
        return page;
    }

    /// <summary>
    /// Puts only the listed position, size, style, glow, opacity, sensitivity, smoothing, pause and
    /// spectrum fields back to fixed values. Accent colour, scene mode, background, monitor, mouse
    /// and performance settings are left as they are. The rebuild makes the sliders show the reset
    /// values on the same page.
    /// </summary>
    private void Reset()
    {
        _settings.Style = "Halo";
        _settings.Size = 0.27;
        _settings.PositionX = 0.5;
        _settings.PositionY = 0.44;
        _settings.LyricsX = 0.08;
        _settings.LyricsY = 0.24;
        _settings.LyricsWidth = 0.32;
        _settings.LyricsHeight = 0.42;
        _settings.LyricsSize = 0.037;
        _settings.TrackX = 0.08;
        _settings.TrackY = 0.84;
        _settings.TrackSize = 0.023;
        _settings.ClockX = 0.88;
        _settings.ClockY = 0.055;
        _settings.ClockSize = 0.037;
        _settings.Glow = 0.7;
        _settings.Opacity = 0.9;
        _settings.Sensitivity = 150;
        _settings.Smoothing = 0.65;
        _settings.Paused = false;
        _settings.SymmetricSpectrum = true;
        _settings.BalancedSpectrum = true;
        BuildPages();
        SelectPage(_selectedPage);
        Apply();
    }

    /// <summary>
    /// Before _ready becomes true, clicks are ignored, because _pages may still be empty. The page
    /// key comes from the RadioButton's Tag.
    /// </summary>
    private void Navigate(object sender, RoutedEventArgs e)
    {
        if (_ready && sender is RadioButton { Tag: string key }) SelectPage(key);
    }

    /// <summary>
    /// An unknown key does nothing. Otherwise the page is swapped in and scrolled to the top, and
    /// its title is set. The sidebar button is checked only if it is not checked yet, so a Navigate
    /// call raised by that check comes back, finds the button checked, and stops.
    /// </summary>
    internal void SelectPage(string key)
    {
        if (!_pages.TryGetValue(key, out var page)) return;
        _selectedPage = key;
        PageHost.Content = page;
        PageScroll.ScrollToTop();
        (PageTitle.Text, PageSubtitle.Text) = key switch
        {
            "visualizer" => ("Dein Look.", "Sieben Stile. Eine Live-Vorschau. Dein Musikgefühl."),
            "lyrics" => ("Jede Zeile im Takt.", "Liedtexte automatisch mitlesen und auf dem Desktop platzieren."),
            "background" => ("Deine Bühne.", "Hintergrundbild, Bildschirm und Songcover."),
            "elements" => ("Alles an seinem Platz.", "Songtitel, Interpret und Uhr unabhängig anpassen."),
            "audio" => ("Spür deine Musik.", "Ausgewogene Frequenzen und ein gleichmäßigerer Puls."),
            "mouse" => ("Dein Zeiger. Dein Design.", "Eigene Formen, Bilder und automatisches Ausblenden."),
            "performance" => ("Deine Hardware. Dein Tempo.", "Grafikmodus, Bildqualität und Ressourcen steuern."),
            "system" => ("Deine App. Jeden Tag.", "Installation, Autostart und Leistung verwalten."),
            _ => ("Willkommen zurück.", "Deine Musik. Dein Look. Alles an einem Ort."),
        };
        foreach (var button in NavigationPanel.Children.OfType<RadioButton>())
            if (button.Tag?.ToString() == key && button.IsChecked != true) button.IsChecked = true;
        // Fills the lyrics reader at once when its page is opened, instead of waiting for the next
        // status tick.
        UpdateLyrics();
    }

    /// <summary>
    /// Walks the visual tree depth-first and yields each match before its own descendants. The walk
    /// is lazy, so it only goes as far as the caller reads.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T match) yield return match;
            foreach (var descendant in FindVisualChildren<T>(child)) yield return descendant;
        }
    }

    /// <summary>
    /// Sends the same settings everywhere. Thumbnails get a copy with their own style, and the
    /// expanded preview is updated only while it exists. ErrorStatus is replaced by the preview's
    /// image error, which also clears an earlier message. Restarting the timer means twenty slider
    /// steps within 300 ms cause one save, 500 ms after the last step.
    /// </summary>
    private void Apply()
    {
        _cursor?.Apply(_settings.Mouse);
        UpdateMousePreview();
        Preview.SetSettings(_settings);
        foreach (var (surface, style) in _thumbnails) surface.SetSettings(_settings.WithStyle(style));
        _expandedSurface?.SetSettings(_settings);
        _visualizer.ApplySettings(_settings);
        UpdatePreviewLayout();
        ErrorStatus.Text = Preview.ImageError;
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>
    /// A failed save is shown in ErrorStatus and does not stop the window.
    /// </summary>
    private void Save()
    {
        try { _store.Save(_settings); }
        catch (Exception ex) { ErrorStatus.Text = "Speichern fehlgeschlagen: " + ex.Message; }
    }

    /// <summary>
    /// Called every 100 ms while the window is visible. It refreshes the update controls, the
    /// profile and renderer labels, the throttled resource figures, cursor and host status, the
    /// audio meter, the lyric status texts and the playback bar. When no media service is present,
    /// NowPlaying.Empty stands in for the track.
    /// </summary>
    private void UpdateStatus()
    {
        UpdateUpdateControls();
        var track = _media?.Current ?? NowPlaying.Empty;
        _performanceProfile.Text = "Aktiv: " + _settings.Performance.Profile switch
        {
            "eco" => "Sparsam",
            "balanced" => "Ausgewogen",
            "quality" => "Hohe Qualität",
            _ => "Benutzerdefiniert",
        };
        _rendererStatus.Text = _visualizer.RendererStatus + (_visualizer.RendererChangePending ? "\nWechsel gespeichert · mit dem Button anwenden" : "");
        // The apply button is offered when the renderer is idle and either a change is waiting or
        // the renderer is not ready yet, so it can also be used to restart a renderer that did not
        // come up.
        _applyRenderer.IsEnabled = !_visualizer.RendererBusy && (_visualizer.RendererChangePending || !_visualizer.IsReady);
        // Resource figures are measured only while the performance page is open, and at most once
        // per second.
        if (_selectedPage == "performance" && DateTime.UtcNow >= _nextResourceRefresh)
        {
            _nextResourceRefresh = DateTime.UtcNow.AddSeconds(1);
            _performanceMonitor.Refresh(_visualizer.RendererProcessIds);
            _resourceUsage.Text = _performanceMonitor.Summary;
            _resourceBreakdown.Text = _performanceMonitor.Breakdown;
            _resourceProcesses.Text = _performanceMonitor.ProcessDetails;
        }
        _cursorStatus.Text = _cursor?.Status ?? "Vorschau · Mauszeiger im Client konfigurieren";
        UpdatePreviewLayout();
        _kineticTiming.Visibility = _settings.SceneMode == "kinetic" && track.HasLyrics ? Visibility.Visible : Visibility.Collapsed;
        // There are three cases: no timed lines, lines that carry word timings, and lines with
        // only line timings, where word changes in between are estimated.
        _kineticTiming.Text = track.Lyrics.Count == 0 ? "Ohne Zeitmarken bleibt der Text ruhig stehen." :
            track.Lyrics.Any(line => line.Words?.Count > 0) ? "Wortwechsel folgen den vorhandenen Wortzeiten." : "Zeitmarken pro Zeile · die Wortwechsel dazwischen sind angenähert.";
        HostStatus.Text = _settings.Enabled ? _visualizer.HostStatus : "Hintergrund deaktiviert";
        SidebarStatus.Text = !_settings.Enabled ? "○  Hintergrund deaktiviert" : _settings.Paused ? "Ⅱ  Animation pausiert" : _visualizer.IsReady ? "●  Dein Desktop läuft" : "○  Desktop wird vorbereitet";
        // The badge counts as connected only when the audio status text starts with the "Musik-App
        // ·" prefix.
        ConnectionBadge.Text = _audio.Status.StartsWith("Musik-App ·") ? "●  NUR MUSIK-APP" : "○  MUSIKQUELLE";
        _audioStatus.Text = _audio.Status;
        _audioMeter.Value = _audio.Latest.Level;
        _lyricsStatus.Text = track.VisibleLyricsStatus;
        SmallLyricsStatus.Text = track.VisibleLyricsStatus;
        _lyricsStatus.Visibility = SmallLyricsStatus.Visibility = track.HasLyrics ? Visibility.Visible : Visibility.Collapsed;
        _overviewTrack.Text = string.IsNullOrEmpty(track.Title)
            ? "Warte auf Musik …"
            : $"{track.Title}\n{track.Artist}";
        _overviewLyrics.Text = track.VisibleLyricsStatus;
        _overviewLyrics.Visibility = track.HasLyrics ? Visibility.Visible : Visibility.Collapsed;
        // Title, artist and cover change only when the track key changes, so the cover image is
        // not reassigned on every tick.
        if (_shownTrack != track.Key)
        {
            _shownTrack = track.Key;
            TrackTitle.Text = string.IsNullOrEmpty(track.Title) ? "Warte auf Musik …" : track.Title;
            TrackArtist.Text = track.Artist;
            TrackCover.Source = track.Cover;
        }
        // Gives a fraction of the track between start and end, for example 0.5 at 90 s of 180 s. A
        // duration of zero gives 0 instead of a division by zero.
        TrackProgress.Value = track.Duration > 0 ? track.CurrentPosition / track.Duration : 0;
        // Negative positions are clamped to 0:00 because TimeSpan formatting would show them
        // wrongly; from one hour on the hours are shown, as m counts only the minutes within one.
        TrackTime.Text = TimeSpan.FromSeconds(Math.Max(0, track.CurrentPosition)).ToString(track.CurrentPosition >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
        TrackDuration.Text = TimeSpan.FromSeconds(Math.Max(0, track.Duration)).ToString(track.Duration >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
        // The lyrics reader is refreshed on each tick only while its page is open.
        if (_selectedPage == "lyrics")
            UpdateLyrics();
    }

    /// <summary>
    /// Fills the reader rows again only when the timed lyrics list is a different object or the
    /// plain text changed. It then colours each row by its position relative to the active line and
    /// eases the scroll toward that line.
    /// </summary>
    private void UpdateLyrics()
    {
        var track = _media?.Current ?? NowPlaying.Empty;
        if (_lyricsReader is not null) _lyricsReader.Visibility = track.HasLyrics ? Visibility.Visible : Visibility.Collapsed;
        if (!ReferenceEquals(_shownLyrics, track.Lyrics) || _shownPlain != track.PlainLyrics)
        {
            _shownLyrics = track.Lyrics;
            _shownPlain = track.PlainLyrics;
            _lyricsLines.Children.Clear();
            _lyricRows.Clear();
            // Timed lines are used when there are any. Otherwise the plain lyrics are split into
            // rows at each newline.
            var lines = track.Lyrics.Count > 0 ? track.Lyrics.Select(line => line.Text) : track.PlainLyrics.Split('\n');
            foreach (var lineText in lines)
            {
                // Empty or whitespace-only lines are shown as a note symbol, so they still take up
                // a row.
                var row = Text(string.IsNullOrWhiteSpace(lineText) ? "♪" : lineText, 25, "#867194");
                row.FontWeight = FontWeights.SemiBold;
                row.Margin = new(0, 0, 0, 23);
                _lyricRows.Add(row);
                _lyricsLines.Children.Add(row);
            }
            // When the track has no lyrics, the panel is emptied after the rows were built from
            // whatever text there was.
            if (!track.HasLyrics)
                _lyricsLines.Children.Clear();
        }
        // The active index comes from NowPlaying, with the user's time correction applied.
        var active = track.LineIndex(_settings.LyricsOffset);
        for (var i = 0; i < _lyricRows.Count; i++)
            _lyricRows[i].Foreground = Paint(i == active ? "#FFF3E8" : track.Lyrics.Count == 0 ? "#C3AFD4" : i < active ? "#8C779E" : "#65566F");
        // Following scrolls only when the row index is inside the list and the reader is on
        // screen; before the first timed line or without timing, the index does not point to a
        // row.
        if (_followLyrics && active >= 0 && active < _lyricRows.Count && _lyricsScroll.IsVisible)
        {
            var row = _lyricRows[active];
            var position = row.TranslatePoint(new Point(0, 0), _lyricsLines);
            // TranslatePoint gives the row's Y position within the lines panel; adding the panel's
            // 90-unit top margin turns it into a scroll offset, and 40% of the viewport is
            // subtracted so the active line sits a little above the middle. A row at 300 in a
            // 380-high viewport targets 300 + 90 − 152 = 238.
            var target = position.Y + _lyricsLines.Margin.Top - _lyricsScroll.ViewportHeight * 0.4;
            // Each tick moves 32% of the remaining distance, so from offset 0 toward 238 the view
            // goes to about 76, then about 128, and eases in over successive 100 ms ticks.
            _lyricsScroll.ScrollToVerticalOffset(_lyricsScroll.VerticalOffset + (target - _lyricsScroll.VerticalOffset) * 0.32);
        }
    }

    private string? PickFile(string title, string filter)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = filter };
        // Returns null when the dialog is cancelled, and every caller then leaves its setting
        // unchanged.
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    private void ImportLyrics()
    {
        // Lyrics are imported for the song that is playing now, so a track title is required
        // before the file picker opens.
        if (_media is null || string.IsNullOrWhiteSpace(_media.Current.Title))
        {
            ErrorStatus.Text = "Bitte zuerst einen Song abspielen.";
            return;
        }

        var path = PickFile("Songtext für den aktuellen Song importieren", "Liedtexte|*.lrc;*.txt");
        if (path is null) return;
        _media.ImportLyrics(path);
        UpdateStatus();
    }

    private void OpenLyricsSearch()
    {
        if (_media is null || string.IsNullOrWhiteSpace(_media.Current.Title))
        {
            ErrorStatus.Text = "Bitte zuerst einen Song abspielen.";
            return;
        }

        // The song key is recorded before the modal search opens. If the track changed while the
        // dialog was open, the selected lyrics are discarded instead of being attached to the
        // wrong song.
        var song = _media.Current.Key;
        var dialog = new LyricsSearchWindow(_media) { Owner = this };
        if (dialog.ShowDialog() == true && dialog.Selection is not null)
        {
            if (_media.Current.Key != song)
            {
                ErrorStatus.Text = "Der Song hat inzwischen gewechselt. Bitte erneut suchen.";
                return;
            }

            _media.SelectLyrics(dialog.Selection);
            UpdateStatus();
        }
    }

    /// <summary>
    /// Turns the wallpaper on, activates it and saves at once. The dashboard hides only if the
    /// visualizer window is already visible and ready; otherwise it stays open with a hint.
    /// </summary>
    private void ShowWallpaper_Click(object sender, RoutedEventArgs e)
    {
        _settings.Enabled = true;
        _visualizer.ActivateWallpaper();
        Save();
        if (_visualizer.IsVisible && _visualizer.IsReady) Hide();
        else ErrorStatus.Text = "Der Hintergrund wird noch vorbereitet. Bitte den Status unten prüfen.";
    }

    /// <summary>
    /// Capturing the mouse keeps move events coming while the drag leaves the canvas. SetPlacement
    /// clamps the resulting positions outside 0..1.
    /// </summary>
    private void Placement_Down(object sender, MouseButtonEventArgs e)
    {
        _placing = true;
        PlacementCanvas.CaptureMouse();
        SetPlacement(e);
    }

    private void Placement_Move(object sender, MouseEventArgs e) { if (_placing) SetPlacement(e); }
    private void Placement_Up(object sender, MouseButtonEventArgs e)
    {
        _placing = false;
        PlacementCanvas.ReleaseMouseCapture();
    }

    /// <summary>
    /// Turns the pointer position into a fraction of the canvas size, so placement does not depend
    /// on how large the preview is drawn.
    /// </summary>
    private void SetPlacement(MouseEventArgs e)
    {
        var point = e.GetPosition(PlacementCanvas);
        SetPlacement(point.X / PlacementCanvas.ActualWidth, point.Y / PlacementCanvas.ActualHeight);
    }

    /// <summary>
    /// Applies a normalised position to the element chosen in PlacementTarget. In kinetic mode,
    /// both the visualizer and lyrics choices move the one kinetic stage. Otherwise each element is
    /// clamped to its own bounds, which match its sliders' ranges, and then the "x"/"y" sliders
    /// under its prefix ("v", "l", "t", "c") are moved under suppression.
    /// </summary>
    private void SetPlacement(double x, double y)
    {
        var kind = ((ComboBoxItem)PlacementTarget.SelectedItem).Tag.ToString()!;
        var prefix = "v";
        if (_settings.SceneMode == "kinetic" && kind is "visualizer" or "lyrics")
        {
            _settings.Kinetic.X = Math.Clamp(x, 0.05, 0.95);
            _settings.Kinetic.Y = Math.Clamp(y, 0.1, 0.9);
            _suppressControls = true;
            if (_sliders.TryGetValue("kx", out var kineticX)) kineticX.Value = _settings.Kinetic.X;
            if (_sliders.TryGetValue("ky", out var kineticY)) kineticY.Value = _settings.Kinetic.Y;
            _suppressControls = false;
            Apply();
            return;
        }
        // The bounds depend on the element: a clock at x = 0.99 is stored as 0.93, and lyrics at y
        // = 0.9 as 0.8. Any kind not named here uses the visualizer bounds of 0.05 to 0.95.
        x = Math.Clamp(x, kind == "visualizer" ? 0.05 : 0.02, kind == "lyrics" ? 0.8 : kind == "track" ? 0.85 : kind == "clock" ? 0.93 : 0.95);
        y = Math.Clamp(y, kind == "clock" ? 0.02 : 0.05, kind == "lyrics" ? 0.8 : kind == "track" ? 0.95 : kind == "clock" ? 0.92 : 0.95);
        if (kind == "lyrics")
        {
            _settings.LyricsX = x;
            _settings.LyricsY = y;
            prefix = "l";
        }
        else if (kind == "track")
        {
            _settings.TrackX = x;
            _settings.TrackY = y;
            prefix = "t";
        }
        else if (kind == "clock")
        {
            _settings.ClockX = x;
            _settings.ClockY = y;
            prefix = "c";
        }
        else
        {
            _settings.PositionX = Math.Clamp(x, 0.05, 0.95);
            _settings.PositionY = y;
        }
        _suppressControls = true;
        if (_sliders.TryGetValue(prefix + "x", out var horizontal)) horizontal.Value = x;
        if (_sliders.TryGetValue(prefix + "y", out var vertical)) vertical.Value = y;
        _suppressControls = false;
        Apply();
    }

    /// <summary>
    /// Sizes the preview to a fixed width of 1920 and a height that follows the combined display
    /// bounds. Three side-by-side 1920 × 1080 displays give bounds of 5760 × 1080, so the preview
    /// is 1920 × 360. The guides, the label and an open expanded preview follow the same layout.
    /// </summary>
    private void UpdatePreviewLayout()
    {
        var layout = _visualizer.Layout;
        // Layouts with the same signature are skipped, so the sizing runs only when the display
        // arrangement changes.
        if (_previewLayoutSignature == layout.Signature) return;
        _previewLayoutSignature = layout.Signature;
        Preview.Width = 1920;
        Preview.Height = 1920d * layout.Bounds.Height / layout.Bounds.Width;
        MonitorGuides.Layout = layout;
        PreviewLayoutLabel.Text = $"{(layout.Displays.Count > 1 ? "PANORAMA · " + layout.Displays.Count + " Displays" : "LIVE · 1 Display")} · {layout.Bounds.Width} × {layout.Bounds.Height}";
        if (_expandedSurface is not null)
        {
            _expandedSurface.Width = Preview.Width;
            _expandedSurface.Height = Preview.Height;
            if (_expandedGuides is not null) _expandedGuides.Layout = layout;
        }
    }

    /// <summary>
    /// Opens a single larger editing window, or brings the open one to the front. Its target list
    /// copies PlacementTarget's items and passes its selection back one way. Its surface has the
    /// same size as the preview and is scaled by a Viewbox. Dragging there goes through the same
    /// SetPlacement as the small preview.
    /// </summary>
    private void ExpandPreview_Click(object sender, RoutedEventArgs e)
    {
        if (_expandedPreview is not null) { _expandedPreview.Activate(); return; }
        var panel = new DockPanel { Margin = new(24) };
        var header = new WrapPanel { Margin = new(0, 0, 0, 18) };
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        header.Children.Add(new TextBlock { Text = "In der Ansicht ziehen: ", VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 12, 0) });
        var target = new ComboBox { Width = 235 };
        foreach (ComboBoxItem item in PlacementTarget.Items)
            target.Items.Add(new ComboBoxItem { Content = item.Content, Tag = item.Tag });
        target.SelectedIndex = PlacementTarget.SelectedIndex;
        target.SelectionChanged += (_, _) => PlacementTarget.SelectedIndex = target.SelectedIndex;
        header.Children.Add(target);
        var note = Text("Die Linien zeigen deine Monitore und erscheinen nur hier. Positionen gelten für die gesamte Ansicht.", 12, "#B69ACF");
        DockPanel.SetDock(note, Dock.Bottom);
        panel.Children.Add(note);
        _expandedSurface = new VisualizerSurface { Audio = _audio, Media = _media, Width = Preview.Width, Height = Preview.Height };
        _expandedSurface.SetSettings(_settings);
        _expandedGuides = new MonitorOverlay { Layout = _visualizer.Layout };
        var stage = new Grid { ClipToBounds = true };
        stage.Children.Add(_expandedSurface);
        stage.Children.Add(_expandedGuides);
        // A Transparent background, unlike a null one, makes the canvas hit-testable over its
        // whole area, so it receives drags anywhere on the stage.
        var placement = new Canvas { Background = Brushes.Transparent, Cursor = Cursors.SizeAll };
        void Move(MouseEventArgs args)
        {
            var position = args.GetPosition(placement);
            SetPlacement(position.X / placement.ActualWidth, position.Y / placement.ActualHeight);
        }
        stage.Children.Add(placement);
        placement.MouseLeftButtonDown += (_, args) => { placement.CaptureMouse(); Move(args); };
        placement.MouseMove += (_, args) => { if (placement.IsMouseCaptured) Move(args); };
        placement.MouseLeftButtonUp += (_, _) => placement.ReleaseMouseCapture();
        panel.Children.Add(new Viewbox { Stretch = Stretch.Uniform, Child = stage });
        _expandedPreview = new Window
        {
            Owner = this,
            Title = "Wallpaper Music · Panorama bearbeiten",
            Content = panel,
            Width = Math.Min(1700, SystemParameters.WorkArea.Width * 0.94),
            Height = 650,
            MinWidth = 720,
            MinHeight = 350,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Paint("#101018"),
            Foreground = Paint("#F1EFF7"),
            FontFamily = FontFamily,
        };
        // Stops the expanded surface and clears the three fields, so Apply and UpdatePreviewLayout
        // stop addressing the closed window and a later click builds a new one.
        _expandedPreview.Closed += (_, _) => { _expandedSurface?.Stop(); _expandedPreview = null; _expandedSurface = null; _expandedGuides = null; };
        _expandedPreview.Show();
    }

    private void Quit_Click(object sender, RoutedEventArgs e) => Application.Current.Shutdown();

    /// <summary>
    /// Resets a minimised window to normal before activating it, so it comes to the front at its
    /// usual size.
    /// </summary>
    public void ShowDashboard()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The settings are always saved. Unless IsExiting is set, the close is cancelled and the
    /// window is only hidden, which also stops the status timer.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        Save();
        if (!IsExiting)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Stops both timers and every preview surface still running once the window is really closed.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _statusTimer.Stop();
        _saveTimer.Stop();
        Preview.Stop();
        foreach (var item in _thumbnails) item.surface.Stop();
        base.OnClosed(e);
    }
}
