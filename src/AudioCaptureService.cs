/*
 * Captures audio from one music player's process and turns it into visualizer frames. A dispatcher
 * timer picks the source again every 500 ms from the now-playing info and the settings, and starts
 * a ProcessAudioCapture for the chosen process. The capture callbacks fill a 2048-sample buffer
 * under a lock, and each full buffer is analyzed into 64 bands, a 256-point waveform and a level.
 * A generation counter, bumped on every release, makes callbacks from an older capture drop their
 * data. Readers poll Latest, which falls back to silence when frames stop arriving.
 */
using NAudio.Dsp;

namespace WallpaperMusic;

public sealed class AudioCaptureService : IDisposable
{
    readonly object _gate = new();
    readonly float[] _samples = new float[2048];
    /// <summary>
    /// Last analyzed frame, replaced as a whole and only under _gate, so a reader never sees parts
    /// of two frames.
    /// </summary>
    AudioFrame _latest = new(new float[64], new float[256], 0);
    static readonly AudioFrame Silence = new(new float[64], new float[256], 0);
    ProcessAudioCapture? _capture;
    int _sampleCount;
    DateTime _lastFrame;
    volatile bool _disposed;
    Func<NowPlaying> _media = () => NowPlaying.Empty;
    VisualizerSettings _settings = new();
    /// <summary>
    /// Process id of the current capture; ReleaseCapture resets it to 0, meaning none.
    /// </summary>
    int _pid;
    /// <summary>
    /// Incremented on each release; callbacks that captured an older value are ignored.
    /// </summary>
    int _generation;
    volatile bool _failed;
    /// <summary>
    /// Earliest time a failed capture of the same process may be rebuilt, set to 3 s after each
    /// start.
    /// </summary>
    DateTime _retryAt;

    public string Status { get; private set; } = "Audio wird vorbereitet …";
    /// <summary>
    /// A frame older than 250 ms counts as stale, so the visualizer drops to silence when capture
    /// stalls instead of freezing on the last frame.
    /// </summary>
    public AudioFrame Latest { get { lock (_gate) return DateTime.UtcNow - _lastFrame < TimeSpan.FromMilliseconds(250) ? _latest : Silence; } }

    public void Start(VisualizerSettings? settings = null, Func<NowPlaying>? media = null)
    {
        _settings = settings ?? new VisualizerSettings(); _media = media ?? (() => NowPlaying.Empty);
        // The source is picked once right away, then on each tick of a DispatcherTimer bound to
        // the calling thread's dispatcher, so RefreshSource runs on that thread.
        RefreshSource(); _deviceTimer = new() { Interval = TimeSpan.FromMilliseconds(500) }; _deviceTimer.Tick += (_, _) => RefreshSource(); _deviceTimer.Start();
    }
    System.Windows.Threading.DispatcherTimer? _deviceTimer;

    void RefreshSource()
    {
        if (_disposed) return;
        try
        {
            var current = _media(); var target = AudioSourcePolicy.Select(AudioSourcePolicy.Snapshot(), _settings.AudioSource, current.SourceApp, current.Playing);
            if (target is null) { if (_capture is not null) ReleaseCapture(); Status = "Warte auf Musik · Kommunikationsapps ausgeschlossen"; return; }
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348, 0)) { ReleaseCapture(); Status = "App-Audio benötigt Windows 11 / Build 20348 oder neuer"; return; }
            // A running capture of the same process is kept; a failed one is left alone until
            // _retryAt and rebuilt after that.
            if (_pid == target.Id && !_failed || (_pid == target.Id && DateTime.UtcNow < _retryAt)) return;
            ReleaseCapture(); _pid = target.Id; _failed = false; _retryAt = DateTime.UtcNow.AddSeconds(3);
            // Copied so the callbacks compare against the generation current when this capture
            // began; ReleaseCapture above has already bumped it.
            var generation = _generation;
            // For a name missing from Sources, FirstOrDefault yields a default tuple whose Label
            // is null, so the process name is shown instead.
            Status = "Musik-App · " + (AudioSourcePolicy.Sources.FirstOrDefault(item => item.ProcessName.Equals(target.Name, StringComparison.OrdinalIgnoreCase)).Label ?? target.Name);
            _capture = new ProcessAudioCapture(target.Id, samples => OnSamples(samples, generation), ex =>
            {
                if (_disposed || generation != _generation) return;
                _failed = true; Status = "Musikquelle nicht verfügbar: " + ex.Message;
                // Clearing _lastFrame makes Latest return Silence at once rather than after the
                // 250 ms timeout.
                lock (_gate) { _latest = Silence; _lastFrame = default; }
            });
        }
        catch (Exception ex)
        {
            ReleaseCapture(); Status = "Musikquelle nicht verfügbar: " + ex.Message;
        }
    }
    void OnSamples(float[] samples, int generation)
    {
        if (_disposed || generation != _generation) return;
        lock (_gate)
        {
            // Checked again under the lock because ReleaseCapture may bump the generation and
            // reset the buffer between the first check and taking the lock.
            if (generation != _generation) return;
            foreach (var value in samples)
            {
                // NaN and infinities become 0 so they can't spread through the FFT. Each full
                // buffer yields one frame and the count restarts, so frames don't overlap.
                _samples[_sampleCount++] = float.IsFinite(value) ? value : 0;
                if (_sampleCount == _samples.Length) { _latest = Analyze(_samples, 48000); _lastFrame = DateTime.UtcNow; _sampleCount = 0; }
            }
        }
    }

    internal static AudioFrame Analyze(float[] samples, int sampleRate)
    {
        var complex = new Complex[samples.Length];
        double energy = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            complex[i].X = samples[i] * (float)FastFourierTransform.HannWindow(i, samples.Length);
            energy += samples[i] * samples[i];
        }
        FastFourierTransform.FFT(true, (int)Math.Log2(samples.Length), complex);
        var bands = new float[64];
        for (int band = 0; band < bands.Length; band++)
        {
            // Band edges are spaced logarithmically from 35 Hz to 16 kHz and converted to FFT bins
            // as Hz × N / rate. With 2048 samples at 48000 Hz, band 0 starts at 35 Hz, which is
            // bin 1.49 and truncates to 1. Its upper edge is bin 1.64, which truncates to 1 and is
            // raised to lo+1 = 2, so band 0 holds bin 1 alone. Band 63 spans bins 620 to 682.
            int lo = Math.Clamp((int)(35 * Math.Pow(16000 / 35.0, band / 64.0) * samples.Length / sampleRate), 1, samples.Length / 2 - 1);
            int hi = Math.Clamp((int)(35 * Math.Pow(16000 / 35.0, (band + 1) / 64.0) * samples.Length / sampleRate), lo + 1, samples.Length / 2);
            double peak = 0;
            for (int i = lo; i < hi; i++) peak = Math.Max(peak, Math.Sqrt(complex[i].X * complex[i].X + complex[i].Y * complex[i].Y));
            double center = (lo + hi) * 0.5 * sampleRate / samples.Length;
            double db = 20 * Math.Log10(peak + 1e-9);
            // Treble shelf of 8·log10(center/120) dB clamped to −3..17: 0 at 120 Hz, about −2.4 at
            // 60 Hz and below, and 17 near 16 kHz.
            double shelf = Math.Clamp(8 * Math.Log10(Math.Max(60, center) / 120), -3, 17);
            // The peak dB plus the shelf is mapped linearly so that −72 dB gives 0 and −16 dB
            // gives 1.
            bands[band] = Math.Clamp((float)((db + 72 + shelf) / 56), 0, 1);
        }
        var wave = new float[256];
        // The waveform takes every 8th sample when the input has 2048 samples.
        for (int i = 0; i < wave.Length; i++) wave[i] = samples[i * samples.Length / wave.Length];
        // The level mixes twice the RMS with 0.4 of the loudest of the 20 lowest bands, clamped to
        // 0..1.
        float lowLevel = bands.Take(20).Max(), level = Math.Clamp((float)Math.Sqrt(energy / samples.Length) * 2.0f + lowLevel * .4f, 0, 1);
        // A mean square below 2.5e-7, which is an RMS under 0.0005, counts as silence and blanks
        // the bands, the waveform and the level.
        if (energy / samples.Length < .00000025) { Array.Clear(bands); Array.Clear(wave); level = 0; }
        return new(bands, wave, level);
    }
    void ReleaseCapture()
    {
        // Bumped before disposing, so callbacks from the old capture that are still in flight are
        // dropped.
        Interlocked.Increment(ref _generation);
        _capture?.Dispose(); _capture = null; _pid = 0;
        lock (_gate) { _sampleCount = 0; _latest = Silence; _lastFrame = default; }
    }
    public void Dispose() { _disposed = true; _deviceTimer?.Stop(); ReleaseCapture(); }
}
