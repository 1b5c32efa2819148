/*
 * Tests SettingsService saving and loading VisualizerSettings as JSON at a given path, including
 * the nested mouse, kinetic and performance parts. Loading stamps the schema version, replaces
 * unreadable files with defaults and applies the same Normalize rules the other tests check.
 */
using Xunit;

namespace WallpaperMusic.Tests;

public class SettingsTests
{
    [Fact]
    public void SavedSettingsComeBackWithTheirNestedParts()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var store = new SettingsService(Path.Combine(folder, "settings.json"));
        // Values are set on the root, on a replaced Mouse object and on the default Kinetic and
        // Performance objects, so both kinds of nested part must round-trip.
        var settings = new VisualizerSettings { Motion = .72, BackgroundFit = "stretch", Monitor = "all" };
        settings.Mouse = new CursorSettings { Shape = "ring", HideAfterSeconds = 7.5, HotspotX = .5 };
        settings.Kinetic.Depth = .8;
        settings.Performance.Renderer = "cpu";
        settings.Performance.RenderScale = .65;
        store.Save(settings);

        var loaded = store.Load();

        Assert.Equal(SettingsService.SchemaVersion, loaded.SchemaVersion);
        Assert.Equal((.72, "stretch", "all"), (loaded.Motion, loaded.BackgroundFit, loaded.Monitor));
        Assert.Equal(("ring", 7.5, .5), (loaded.Mouse.Shape, loaded.Mouse.HideAfterSeconds, loaded.Mouse.HotspotX));
        Assert.Equal(.8, loaded.Kinetic.Depth);
        Assert.Equal(("cpu", .65), (loaded.Performance.Renderer, loaded.Performance.RenderScale));
        // The staged file is renamed over the old one, so nothing is left beside it.
        Assert.Equal(["settings.json"], Directory.GetFiles(folder).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("{\"Mouse\": null}")]
    public void ABrokenFileLoadsAsDefaults(string content)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json");
        File.WriteAllText(path, content);

        var loaded = new SettingsService(path).Load();

        Assert.Equal(new VisualizerSettings().Style, loaded.Style);
        Assert.NotNull(loaded.Mouse);
    }

    [Fact]
    public void LoadedValuesAreNormalized()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json");
        // An oversized cursor, an unknown shape, renderer and colour, and a texture limit of 3 are
        // each replaced on load, matching the Normalize results in the other tests.
        File.WriteAllText(path, "{\"Mouse\":{\"Size\":500,\"Shape\":\"star\"},\"Kinetic\":{\"ColorHex\":\"red\"},\"Performance\":{\"Renderer\":\"RAM\",\"TextureLimit\":3}}");

        var loaded = new SettingsService(path).Load();

        Assert.Equal((128, "arrow"), (loaded.Mouse.Size, loaded.Mouse.Shape));
        Assert.Equal("#FFE6A5", loaded.Kinetic.ColorHex);
        Assert.Equal(("gpu", 2048), (loaded.Performance.Renderer, loaded.Performance.TextureLimit));
    }
}
