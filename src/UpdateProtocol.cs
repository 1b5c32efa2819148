using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WallpaperMusic;

/// <summary>
/// One release as the signed manifest describes it.
/// </summary>
internal sealed record UpdateRelease(string Version, string DownloadUrl, long Bytes, string Sha256, string Notes);

/// <summary>
/// The update feed is an envelope {"manifest": "...", "signature": "..."}: the manifest is the JSON
/// text of an UpdateRelease, and the signature is ECDSA P-256 with SHA-256 over its UTF-8 bytes.
/// Only the public key is here; releases are signed outside the repository.
/// </summary>
internal static class UpdateProtocol
{
    const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEeMyx8BCCKeD9aNQXHWywLrYdlrAbcFvA/WZWlhL5GN16KGAIalQ9OhEunVF/yPtwzMgWCR37oT446g1gxDr2fQ==";
    // Far above any real package, low enough that a forged size cannot fill the disk.
    const long MaxBytes = 512L * 1024 * 1024;
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static Version CurrentVersion { get; } = typeof(UpdateProtocol).Assembly.GetName().Version ?? new Version(0, 0, 0);
    public static string VersionText => CurrentVersion.ToString(3);
    public static Uri FeedUri { get; } = new("https://updates.example/wallpaper-music/update.json");

    public static UpdateRelease Verify(string envelope, string? verificationKey)
    {
        using var document = JsonDocument.Parse(envelope);
        var manifest = Text(document.RootElement, "manifest");
        var signature = Convert.FromBase64String(Text(document.RootElement, "signature"));
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(verificationKey ?? PublicKey), out _);
        if (!key.VerifyData(Encoding.UTF8.GetBytes(manifest), signature, HashAlgorithmName.SHA256))
            throw new CryptographicException("Die Signatur der Update-Informationen ist ungültig.");
        var release = JsonSerializer.Deserialize<UpdateRelease>(manifest, Json) ?? throw new InvalidDataException("Update-Informationen fehlen.");
        Validate(release);
        return release;
    }

    static string Text(JsonElement envelope, string name)
        => envelope.ValueKind == JsonValueKind.Object && envelope.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()! : throw new InvalidDataException("Die Update-Informationen sind unvollständig.");

    public static void Validate(UpdateRelease release)
    {
        if (!System.Version.TryParse(release.Version, out _))
            throw new InvalidDataException("Die Versionsnummer des Updates ist ungültig.");
        if (!Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("Das Update wird nicht über eine sichere Adresse angeboten.");
        if (release.Bytes is <= 0 or > MaxBytes)
            throw new InvalidDataException("Die Größe des Updates ist ungültig.");
        if (release.Sha256 is not { Length: 64 } || !release.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Die Prüfsumme des Updates ist ungültig.");
    }

    public static bool IsNewer(UpdateRelease release, Version current) => Complete(System.Version.Parse(release.Version)) > Complete(current);

    // "1.2" and "1.2.0.0" name the same release, but Version ranks missing parts below zero.
    static Version Complete(Version version) => new(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));

    public static async Task VerifyPackageAsync(string path, UpdateRelease release, CancellationToken token)
    {
        if (new FileInfo(path).Length != release.Bytes)
            throw new InvalidDataException("Die Dateigröße stimmt nicht mit dem Update überein.");
        await using var stream = File.OpenRead(path);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
        if (!hash.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Die Prüfsumme des Updates stimmt nicht.");
    }
}
