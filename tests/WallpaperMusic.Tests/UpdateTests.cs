/*
 * Tests AppUpdateService and UpdateProtocol against a signed release feed. Each run makes a fresh
 * P-256 key. Envelope serialises a release as camel-case JSON, signs those exact UTF-8 bytes with
 * SHA-256, and wraps the manifest and base64 signature in an outer JSON object. The public key is
 * handed to the service in place of its built-in one. The download tests check that a package is
 * kept only when its size and SHA-256 hash match the release.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace WallpaperMusic.Tests;

public class UpdateTests
{
    static readonly ECDsa Signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly string VerificationKey = Convert.ToBase64String(Signer.ExportSubjectPublicKeyInfo());
    static readonly byte[] Package = Encoding.UTF8.GetBytes("neue Version");

    static UpdateRelease Release(string version = "99.1.0", long? bytes = null, string? sha256 = null)
        => new(version, "https://updates.example/WallpaperMusic.exe", bytes ?? Package.Length, sha256 ?? Convert.ToHexString(SHA256.HashData(Package)), "Schnellere Liedtexte");

    static string Envelope(UpdateRelease release, bool tamper = false)
    {
        var manifest = JsonSerializer.Serialize(release, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var signature = Signer.SignData(Encoding.UTF8.GetBytes(manifest), HashAlgorithmName.SHA256);
        // Flipping one bit of the signature is enough to make verification fail.
        if (tamper) signature[5] ^= 1;
        return JsonSerializer.Serialize(new { manifest, signature = Convert.ToBase64String(signature) });
    }

    static AppUpdateService Service(HttpMessageHandler handler, Action? save = null)
        => new(new VisualizerSettings(), save ?? (() => { }), handler, VerificationKey);

    static TestHandler Feed(string envelope) => new(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(envelope) });

    [Fact]
    public async Task ANewerSignedReleaseBecomesAvailableOnce()
    {
        var saves = 0;
        var announced = new List<UpdateRelease>();
        var handler = Feed(Envelope(Release()));
        using var updates = Service(handler, () => saves++);
        updates.UpdateAvailable += announced.Add;

        // Two checks of the same release save settings and raise UpdateAvailable only once.
        await updates.CheckAsync();
        await updates.CheckAsync();

        Assert.Equal("99.1.0", updates.Available?.Version);
        Assert.Equal("Schnellere Liedtexte", updates.Notes);
        Assert.Equal("Version 99.1.0 ist verfügbar.", updates.Status);
        Assert.Equal((1, 1), (saves, announced.Count));
        Assert.Equal(UpdateProtocol.FeedUri, handler.Requests[0].RequestUri);
    }

    [Fact]
    public async Task TheCurrentVersionReadsAsUpToDate()
    {
        // A release whose version equals the running one is not offered.
        using var updates = Service(Feed(Envelope(Release(UpdateProtocol.VersionText))));
        await updates.CheckAsync();
        Assert.Null(updates.Available);
        Assert.Equal("Du verwendest die aktuelle Version " + UpdateProtocol.VersionText + ".", updates.Status);
    }

    /// <summary>
    /// Each feed fails a different check: a broken signature, a plain http download link, a
    /// malformed hash, a manifest that is not a string, and text that is not JSON.
    /// </summary>
    public static TheoryData<string> UntrustedFeeds => new()
    {
        Envelope(Release(), tamper: true),
        Envelope(Release() with { DownloadUrl = "http://updates.example/WallpaperMusic.exe" }),
        Envelope(Release(sha256: "abc")),
        "{\"manifest\": 5}",
        "kein JSON"
    };

    [Theory]
    [MemberData(nameof(UntrustedFeeds))]
    public async Task AnUntrustedFeedIsRefused(string envelope)
    {
        using var updates = Service(Feed(envelope));
        await updates.CheckAsync();
        Assert.Null(updates.Available);
        Assert.Equal("Update-Informationen konnten nicht sicher geprüft werden.", updates.Status);
    }

    [Fact]
    public async Task AMissingFeedMeansNoInformationYet()
    {
        using var updates = Service(TestHandler.Status(HttpStatusCode.NotFound));
        await updates.CheckAsync();
        Assert.Equal("Noch keine Update-Informationen verfügbar.", updates.Status);
    }

    [Fact]
    public void TheBuiltInKeyRefusesAFeedSignedWithAnotherKey()
        => Assert.Throws<CryptographicException>(() => UpdateProtocol.Verify(Envelope(Release()), null));

    [Fact]
    public void VersionsCompareAsNumbers()
    {
        Assert.True(UpdateProtocol.IsNewer(Release("1.10.0"), new Version(1, 9, 0, 0)));
        Assert.False(UpdateProtocol.IsNewer(Release("1.2"), new Version(1, 2, 0, 0)));
    }

    static async Task<string> Download(UpdateRelease release, string folder)
    {
        using var http = new HttpClient(new TestHandler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Package) }));
        // The manifest text {} is passed through so the test can find it in update.json; progress
        // reports are ignored.
        return await AppUpdateService.DownloadPackageAsync(http, release, "{}", folder, _ => { }, CancellationToken.None);
    }

    [Fact]
    public async Task AGoodPackageIsKept()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var exe = await Download(Release(), folder);
        Assert.Equal(Package, File.ReadAllBytes(exe));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(folder, "update.json")));
    }

    [Theory]
    [InlineData(5L, null)]
    [InlineData(null, "0000000000000000000000000000000000000000000000000000000000000000")]
    public async Task AWrongSizeOrHashLeavesNoExe(long? bytes, string? sha256)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // A size or a hash that differs from the package throws InvalidDataException and leaves no
        // WallpaperMusic.exe in the folder.
        await Assert.ThrowsAsync<InvalidDataException>(() => Download(Release(bytes: bytes, sha256: sha256), folder));
        Assert.False(File.Exists(Path.Combine(folder, "WallpaperMusic.exe")));
    }
}
