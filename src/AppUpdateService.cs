/*
 * Checks a signed update feed on a timer or on demand, and downloads and installs a newer release.
 * CheckAsync fetches a manifest of at most 64 KiB, verifies it, and stores the release in
 * Available and the raw envelope in _signedManifest. DownloadAndInstallAsync needs that state
 * before it does anything. Both operations share the Busy flag, so only one runs at a time.
 * Disposal cancels _stop, which ends the monitor loop, pending checks and any download, and also
 * silences the Changed event.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace WallpaperMusic;

internal sealed class AppUpdateService : IDisposable
{
    private readonly HttpClient _http;
    private readonly VisualizerSettings _settings;
    private readonly Action _save;
    private readonly CancellationTokenSource _stop = new();
    private CancellationTokenSource? _download;
    /// <summary>
    /// Holds the envelope text of the last newer release. It is written beside the downloaded exe,
    /// and set to "" when the installed version is current.
    /// </summary>
    private string? _signedManifest;
    private readonly string? _verificationKey;

    public string Status { get; private set; } = "Noch nicht nach Updates gesucht.";
    public string Notes => Available?.Notes ?? "";
    public UpdateRelease? Available { get; private set; }
    public bool Busy { get; private set; }
    public bool Downloading { get; private set; }
    public double Progress { get; private set; }
    public event Action? Changed;
    public event Action<UpdateRelease>? UpdateAvailable;

    internal AppUpdateService(VisualizerSettings settings, Action save,
        HttpMessageHandler? handler = null, string? verificationKey = null)
    {
        _settings = settings;
        _save = save;
        _verificationKey = verificationKey;
        // Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode. The client
        // timeout is infinite because each call brings its own token: 15 s for a check, and only
        // user or disposal cancellation for a download.
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("WallpaperMusic/" + UpdateProtocol.VersionText);
    }

    /// <summary>
    /// Fire and forget. MonitorAsync ends quietly on cancellation, and CheckAsync handles its own
    /// errors.
    /// </summary>
    public void Start() => _ = MonitorAsync();

    /// <summary>
    /// Waits 10 s after start, prunes old update folders once, and then checks every 6 hours while
    /// AutoCheckUpdates is on. Dispose cancels the delays and ends the loop.
    /// </summary>
    private async Task MonitorAsync()
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(10), _stop.Token);
            PruneCache();
            while (!_stop.IsCancellationRequested)
            {
                if (_settings.AutoCheckUpdates) await CheckAsync();
                await Task.Delay(TimeSpan.FromHours(6), _stop.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async Task CheckAsync()
    {
        // Busy is also set by a running download, so a check never overlaps one.
        if (Busy || _stop.IsCancellationRequested) return;
        Busy = true;
        Status = "Suche nach Updates …";
        Changed?.Invoke();
        // Cancels after 15 s or when the service is disposed. The catch below uses _stop to tell
        // these two cases apart.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, UpdateProtocol.FeedUri);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            // A missing feed is reported as "no information yet" rather than as an error. The
            // finally block still resets Busy.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                Status = "Noch keine Update-Informationen verfügbar.";
                return;
            }
            response.EnsureSuccessStatusCode();
            var envelope = await ReadManifestAsync(response.Content, timeout.Token);
            var release = UpdateProtocol.Verify(envelope, _verificationKey);
            if (!UpdateProtocol.IsNewer(release, UpdateProtocol.CurrentVersion))
            {
                Available = null;
                _signedManifest = "";
                Status = "Du verwendest die aktuelle Version " + UpdateProtocol.VersionText + ".";
                return;
            }
            Available = release;
            _signedManifest = envelope;
            Status = "Version " + release.Version + " ist verfügbar.";
            // Notifies only once per version. The version is stored before the event fires, and a
            // failed save is ignored so that the notification still goes out.
            if (_settings.LastNotifiedUpdate != release.Version)
            {
                _settings.LastNotifiedUpdate = release.Version;
                try { _save(); } catch { }
                UpdateAvailable?.Invoke(release);
            }
        }
        catch (OperationCanceledException)
        {
            if (!_stop.IsCancellationRequested) Status = "Der Update-Server antwortet gerade nicht. Später erneut versuchen.";
        }
        catch (HttpRequestException)
        {
            Status = "Update-Server gerade nicht erreichbar. Deine App läuft weiter.";
        }
        catch (Exception exception) when (exception is System.Security.Cryptography.CryptographicException
            or JsonException or InvalidDataException or FormatException or ArgumentException)
        {
            Status = "Update-Informationen konnten nicht sicher geprüft werden.";
        }
        catch (Exception)
        {
            if (!_stop.IsCancellationRequested) Status = "Update-Prüfung gerade nicht möglich. Später erneut versuchen.";
        }
        finally
        {
            Busy = false;
            if (!_stop.IsCancellationRequested) Changed?.Invoke();
        }
    }

    /// <summary>
    /// Enforces the 64 KiB limit twice: once from the declared Content-Length, and again while
    /// counting bytes, because the header may be missing or wrong. With 8 KiB reads, eight full
    /// chunks reach exactly 65,536 bytes and are allowed, while any further byte throws.
    /// </summary>
    internal static async Task<string> ReadManifestAsync(HttpContent content, CancellationToken token)
    {
        if (content.Headers.ContentLength is > 64 * 1024)
            throw new InvalidDataException("Update-Datei ist zu groß.");
        await using var source = await content.ReadAsStreamAsync(token);
        using var buffer = new MemoryStream();
        var bytes = new byte[8192];
        while (true)
        {
            var read = await source.ReadAsync(bytes, token);
            if (read == 0) break;
            if (buffer.Length + read > 64 * 1024)
                throw new InvalidDataException("Update-Datei ist zu groß.");
            await buffer.WriteAsync(bytes.AsMemory(0, read), token);
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// Streams the package into a .part file and verifies it before it gets its final name, so
    /// WallpaperMusic.exe appears only after verification. FileMode.CreateNew and File.Move both
    /// fail if their targets already exist, which is why every attempt gets a new folder.
    /// </summary>
    internal static async Task<string> DownloadPackageAsync(HttpClient http, UpdateRelease release,
        string envelope, string folder, Action<double> progress, CancellationToken token)
    {
        UpdateProtocol.Validate(release);
        Directory.CreateDirectory(folder);
        var part = Path.Combine(folder, "WallpaperMusic.exe.part");
        var destination = Path.Combine(folder, "WallpaperMusic.exe");
        using var response = await http.GetAsync(release.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // A declared length that differs from the signed size fails before any bytes are written.
        if (response.Content.Headers.ContentLength is { } length && length != release.Bytes)
            throw new InvalidDataException("Die Dateigröße stimmt nicht mit dem Update überein.");
        await using (var source = await response.Content.ReadAsStreamAsync(token))
        await using (var target = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true))
        {
            var buffer = new byte[64 * 1024];
            long received = 0;
            var nextProgress = DateTime.UtcNow;
            while (true)
            {
                var read = await source.ReadAsync(buffer, token);
                if (read == 0) break;
                received += read;
                // Caps the download at the announced size, even when no Content-Length was sent.
                if (received > release.Bytes)
                    throw new InvalidDataException("Das Update ist größer als angekündigt.");
                await target.WriteAsync(buffer.AsMemory(0, read), token);
                // Progress is reported at most every 200 ms. For example, 2,500,000 of 10,000,000
                // bytes reports 25.
                if (DateTime.UtcNow >= nextProgress)
                {
                    progress(received * 100d / release.Bytes);
                    nextProgress = DateTime.UtcNow.AddMilliseconds(200);
                }
            }
        }
        await UpdateProtocol.VerifyPackageAsync(part, release, token);
        // The envelope is saved beside the exe only after the package has been verified.
        await File.WriteAllTextAsync(Path.Combine(folder, "update.json"), envelope, token);
        File.Move(part, destination);
        progress(100);
        return destination;
    }

    public async Task DownloadAndInstallAsync()
    {
        // Requires a release from a successful check, and returns without doing anything while a
        // check or download is running.
        if (Available is not { } release || Busy || _stop.IsCancellationRequested) return;
        Busy = Downloading = true;
        Progress = 0;
        Status = "Version " + release.Version + " wird heruntergeladen …";
        Changed?.Invoke();
        // Kept in a field so that CancelDownload and Dispose can cancel it. It is linked to _stop,
        // so disposal also stops the download.
        var download = _download = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        // A fresh folder for every attempt, so no leftover .part file blocks the download;
        // PruneCache removes it a day later.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WallpaperMusic", "Updates", Guid.NewGuid().ToString("N"));
        try
        {
            var exe = await DownloadPackageAsync(_http, release, _signedManifest ?? "", folder, value =>
            {
                Progress = value;
                Changed?.Invoke();
            }, download.Token);
            Status = "Update wird installiert …";
            // The new exe installs itself with --install and asks this instance to quit first.
            InstallationService.Start(exe, "--install");
        }
        catch (OperationCanceledException)
        {
            Status = "Download abgebrochen.";
        }
        catch (HttpRequestException)
        {
            Status = "Update konnte nicht heruntergeladen werden. Später erneut versuchen.";
        }
        catch (InvalidDataException)
        {
            Status = "Das heruntergeladene Update ist beschädigt und wurde nicht installiert.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Status = "Update konnte nicht gestartet werden: " + exception.Message;
        }
        finally
        {
            // The field is cleared before the source is disposed, so later CancelDownload calls do
            // nothing.
            _download = null;
            download.Dispose();
            Busy = Downloading = false;
            if (!_stop.IsCancellationRequested) Changed?.Invoke();
        }
    }

    /// <summary>
    /// Does nothing when no download is running.
    /// </summary>
    public void CancelDownload() => _download?.Cancel();

    /// <summary>
    /// Deletes update folders whose last write is more than a day old. Only folders named as
    /// 32-digit GUIDs are touched, and reparse points are skipped. Only the known update files are
    /// deleted, and a folder is removed only if it is empty afterwards. IO and access errors are
    /// ignored.
    /// </summary>
    private static void PruneCache()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WallpaperMusic", "Updates");
        try
        {
            if (!Directory.Exists(root)) return;
            foreach (var folder in Directory.EnumerateDirectories(root,
                         "*", new EnumerationOptions { AttributesToSkip = FileAttributes.ReparsePoint }))
            {
                if (!Guid.TryParseExact(Path.GetFileName(folder), "N", out _)) continue;
                if (Directory.GetLastWriteTimeUtc(folder) > DateTime.UtcNow.AddDays(-1)) continue;
                foreach (var file in new[] { "WallpaperMusic.exe", "WallpaperMusic.exe.part",
                             "update.json", "update-result.txt", "update-error.txt" })
                    TryDelete(Path.Combine(folder, file));
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(folder).Any())
                        Directory.Delete(folder);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static void TryDelete(string file)
    {
        try { if (File.Exists(file)) File.Delete(file); }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Cancels _stop first, so the finally blocks that are still running skip raising Changed.
    /// After that it cancels any download and releases the HTTP client.
    /// </summary>
    public void Dispose()
    {
        _stop.Cancel();
        _download?.Cancel();
        _http.Dispose();
    }
}
