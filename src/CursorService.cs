/*
 * Applies cursor settings on the UI thread and hides the pointer after a stretch without movement.
 * Apply stores a normalized copy and marks it pending. A 25 ms dispatcher timer samples the
 * pointer and calls Step, which asks CursorIdleState whether to hide and calls the backend only
 * when visibility changes or a pending change is due. Backend failures stop the timer, restore the
 * pointer and end up in Error and Status.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Threading;

namespace WallpaperMusic;

public sealed class CursorService : IDisposable
{
    readonly ICursorBackend _backend;
    readonly Stopwatch _clock = Stopwatch.StartNew();
    readonly DispatcherTimer _timer = new(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(25) };
    readonly CursorIdleState _idle = new();
    CursorSettings _settings = new();
    string _signature = "";
    bool _pending, _hidden, _disposed;
    double _applyAfter;
    public bool IsHidden => _hidden;
    public string Status { get; private set; } = "Windows-Mauszeiger aktiv";
    public string Error { get; private set; } = "";

    public CursorService() : this(new WindowsCursorBackend()) { }

    internal CursorService(ICursorBackend backend)
    {
        _backend = backend;
        _timer.Tick += delegate
        {
            if (CursorNative.Position(out var point)) Step(point.X, point.Y, _clock.Elapsed.TotalSeconds);
        };
    }

    public void Apply(CursorSettings settings)
    {
        if (_disposed) return;
        var normalized = settings.Copy();
        normalized.Normalize();
        // The JSON of the normalized copy serves as an equality check, so applying unchanged
        // settings does nothing.
        var signature = JsonSerializer.Serialize(normalized);
        if (_signature == signature) return;
        if (_settings.AutoHide != normalized.AutoHide) _idle.Reset();
        _settings = normalized;
        _signature = signature;
        Error = "";
        _pending = true;
        // The backend is called no sooner than 0.12 s after the latest change: an Apply at 2.00 s
        // is held until a tick at or after 2.12 s, so a quick run of changes leads to one Set.
        _applyAfter = _clock.Elapsed.TotalSeconds + .12;
        // With both features off there is nothing to drive, so the pointer is restored at once
        // rather than on a tick.
        if (!normalized.Enabled && !normalized.AutoHide)
        {
            _timer.Stop();
            _idle.Reset();
            try { _backend.Restore(); _hidden = false; _pending = false; Status = "Windows-Mauszeiger aktiv"; }
            catch (Exception ex) { Fail(ex); }
            return;
        }
        _timer.Start();
    }

    internal void Step(int x, int y, double now)
    {
        if (_disposed) return;
        var hide = _idle.Update(x, y, now, _settings.AutoHide, _settings.HideAfterSeconds);
        // Skips the backend unless visibility changes or a pending change has reached its delay.
        if (hide == _hidden && !(_pending && now >= _applyAfter)) return;
        try
        {
            // Showing without a custom design means restoring the Windows pointer; every other
            // case goes through Set with the hide flag.
            if (!hide && !_settings.Enabled) _backend.Restore();
            else _backend.Set(_settings, hide);
            _hidden = hide;
            _pending = false;
            Status = hide ? "Zeiger ausgeblendet · bei Bewegung wieder sichtbar"
                : (_settings.Enabled ? "Eigener Mauszeiger aktiv" : "Windows-Mauszeiger aktiv")
                + (_settings.AutoHide ? $" · ausblenden nach {_settings.HideAfterSeconds:0.#} s" : "");
        }
        catch (Exception ex) { Fail(ex); }
    }

    void Fail(Exception ex)
    {
        _timer.Stop();
        // Clearing the signature lets the same settings be applied again as a retry.
        _signature = "";
        _pending = false;
        _hidden = false;
        try { _backend.Restore(); } catch { }
        Error = ex.Message;
        Status = "Mauszeiger konnte nicht angewandt werden: " + Error;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        try { _backend.Dispose(); } catch { }
    }
}

/// <summary>
/// What CursorService drives: the Windows system cursors in the app, a recording fake in the
/// self-test. Dispose must leave the Windows pointer restored.
/// </summary>
internal interface ICursorBackend : IDisposable
{
    void Set(CursorSettings settings, bool hidden);
    void Restore();
}
