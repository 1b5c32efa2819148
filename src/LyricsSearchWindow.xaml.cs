/*
 * Builds a lyrics-picker dialog entirely in code. The title and artist boxes are prefilled from
 * the current media session, cleaned by LyricsService. Each search click asks MediaSessionService
 * for candidates and binds them to the list. Choosing one stores it in Selection and sets
 * DialogResult. A single CancellationTokenSource is shared by every search and is cancelled and
 * disposed on Closed, so a search still running when the window closes is told to stop.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WallpaperMusic;

public sealed class LyricsSearchWindow : Window
{
    public LyricCandidate? Selection { get; private set; }
    private readonly CancellationTokenSource _cancellation = new();
    public LyricsSearchWindow(MediaSessionService media)
    {
        Title = "Passenden Liedtext auswählen";
        Width = 820; Height = 660; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(17, 15, 24));
        Foreground = Brushes.White;
        var root = new Grid { Margin = new Thickness(28) };
        Content = root;
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var top = new StackPanel();
        root.Children.Add(top);
        top.Children.Add(new TextBlock { Text = "Finde die richtige Version.", FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 18) });
        var title = new TextBox { Text = LyricsService.CleanTitle(media.Current.Title), Margin = new Thickness(0, 0, 0, 8) };
        top.Children.Add(title);
        var artist = new TextBox { Text = LyricsService.CleanArtist(media.Current.Artist), Margin = new Thickness(0, 0, 0, 12) };
        top.Children.Add(artist);
        var search = new Button { Content = "Bei LRCLIB suchen", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12) };
        top.Children.Add(search);
        var status = new TextBlock { Foreground = Brushes.LightGray, Margin = new Thickness(0, 0, 0, 12) };
        top.Children.Add(status);
        var list = new ListBox { Margin = new Thickness(0, 8, 0, 18) };
        Grid.SetRow(list, 1);
        root.Children.Add(list);
        var choose = new Button { Content = "Ausgewählten Text für diesen Song verwenden", IsEnabled = false };
        Grid.SetRow(choose, 2);
        root.Children.Add(choose);
        // The choose button is enabled only when the selected item is a candidate with at least
        // one synced line or non-blank plain text, so results with empty lyrics can never be
        // returned.
        list.SelectionChanged += (_, _) => choose.IsEnabled = list.SelectedItem is LyricCandidate candidate && (candidate.Result.Lines.Count > 0 || !string.IsNullOrWhiteSpace(candidate.Result.Plain));
        search.Click += async (_, _) =>
        {
            // Disabling the button prevents overlapping searches from racing to set the same list
            // and status; finally re-enables it even after an error.
            search.IsEnabled = false;
            status.Text = "Suche …";
            try
            {
                var results = await media.SearchLyricsAsync(title.Text.Trim(), artist.Text.Trim(), _cancellation.Token);
                list.ItemsSource = results;
                // Results replace the previous list wholesale; a zero count still reports success.
                status.Text = $"{results.Count} Versionen gefunden · Laufzeit und Interpret prüfen";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { status.Text = "Suche fehlgeschlagen: " + ex.Message; }
            finally { search.IsEnabled = true; }
        };
        // DialogResult is true only when something was selected; setting it closes a window shown
        // with ShowDialog.
        choose.Click += (_, _) => { Selection = list.SelectedItem as LyricCandidate; DialogResult = Selection is not null; };
        Closed += (_, _) => { _cancellation.Cancel(); _cancellation.Dispose(); };
    }
}
