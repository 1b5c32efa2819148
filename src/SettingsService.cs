using System.Text.Json;

namespace WallpaperMusic;

/// <summary>
/// Keeps VisualizerSettings in one JSON file. Saving writes a file beside it first and then
/// replaces the old one, so a crash mid-write leaves the previous settings whole.
/// </summary>
public sealed class SettingsService(string path)
{
    internal const int SchemaVersion = 1;
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public VisualizerSettings Load()
    {
        try
        {
            var settings = JsonSerializer.Deserialize<VisualizerSettings>(File.ReadAllText(path), Options)!;
            settings.Performance.Normalize();
            settings.Kinetic.Normalize();
            settings.Mouse.Normalize();
            return settings;
        }
        // A missing, unreadable or damaged file starts from the defaults instead of stopping the
        // app; a null section counts as damaged.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NullReferenceException)
        {
            return new VisualizerSettings();
        }
    }

    public void Save(VisualizerSettings settings)
    {
        settings.SchemaVersion = SchemaVersion;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var staged = path + ".tmp";
        using (var stream = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, settings, Options);
            // Flushed to the disk before the rename, so the replaced file is never half written.
            stream.Flush(true);
        }
        File.Move(staged, path, true);
    }
}
