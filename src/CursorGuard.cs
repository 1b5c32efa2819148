/*
 * Runs a helper copy of this executable that puts the default cursors back if this process ends
 * without doing so. The helper gets the process id and a named manual-reset event. WatchAsync
 * waits for whichever comes first, and Complete signals the event only after a successful restore,
 * so after a failure the helper restores once the parent exits.
 */
using System.Diagnostics;
using System.Threading;

namespace WallpaperMusic;

sealed class CursorGuard : IDisposable
{
    readonly EventWaitHandle _stop;
    Process? _process;
    readonly string _name = "Local\\WallpaperMusic.CursorGuard." + Guid.NewGuid().ToString("N");
    public CursorGuard() => _stop = new(false, EventResetMode.ManualReset, _name);

    public void EnsureRunning()
    {
        if (_process is { HasExited: false }) return;
        _process?.Dispose();
        var info = new ProcessStartInfo(Environment.ProcessPath!)
        { UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden };
        info.ArgumentList.Add("--cursor-guard"); info.ArgumentList.Add(Environment.ProcessId.ToString()); info.ArgumentList.Add(_name);
        _process = Process.Start(info) ?? throw new InvalidOperationException("Wiederherstellung des Mauszeigers konnte nicht vorbereitet werden.");
    }

    public static async Task WatchAsync(int parentId, string eventName)
    {
        try
        {
            using var stop = EventWaitHandle.OpenExisting(eventName);
            using var parent = Process.GetProcessById(parentId);
            await Task.WhenAny(parent.WaitForExitAsync(), Task.Run(stop.WaitOne));
            // If the event woke the wait, the parent finished cleanly and nothing is restored.
            // Failing to open the event or find the parent also leads to a restore.
            if (parent.HasExited) CursorNative.RestoreDefaults();
        }
        catch (ArgumentException) { CursorNative.RestoreDefaults(); }
        catch (WaitHandleCannotBeOpenedException) { CursorNative.RestoreDefaults(); }
        catch { CursorNative.RestoreDefaults(); }
    }

    public void Dispose() => Complete(true);

    public void Complete(bool restored)
    {
        if (restored) _stop.Set();
        if (_process is not null)
        {
            // Gives the helper up to 3 s to see the event and exit before its handle is released.
            if (restored) _process.WaitForExit(3000);
            _process.Dispose();
        }
        _stop.Dispose();
    }
}
