/*
 * Samples CPU and memory for the app's own process tree at most once per second and turns the
 * results into summary, per-group and per-process text. Refresh keeps each process's start time
 * and cumulative CPU seconds between calls, so CPU percent comes from the difference between two
 * consecutive samples. The static part wraps Win32 calls that list graphics adapters and decide
 * whether the foreground window fully hides the wallpaper; CoversWallpaper is kept separate from
 * the native calls so it can be checked with plain rectangles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace WallpaperMusic;

internal sealed class PerformanceMonitor
{
    /// <summary>
    /// Keyed by process id; the stored start time ensures that a reused id is not compared against
    /// an earlier process's CPU time.
    /// </summary>
    private readonly Dictionary<int, (long Started, double Cpu)> _cpu = [];
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Clock seconds at the last completed refresh; zero means no refresh has finished yet, which
    /// makes the first call report no CPU figures.
    /// </summary>
    private double _last;
    public string Summary { get; private set; } = "Auslastung wird gemessen …";
    public string Breakdown { get; private set; } = "";
    public string ProcessDetails { get; private set; } = "";
    public IReadOnlyList<ResourceProcessSample> Samples { get; private set; } = [];

    public void Refresh(IEnumerable<int> rendererProcesses, int? rootProcess = null)
    {
        var now = _clock.Elapsed.TotalSeconds;
        // Calls less than one second apart return early and leave every property unchanged.
        if (now - _last < 1) return;
        var root = rootProcess ?? Environment.ProcessId;
        var audioProcesses = AudioSourcePolicy.Snapshot();
        var renderers = rendererProcesses.ToHashSet();
        var processes = ResourceProcessSampler.SelectProcesses(root, renderers, audioProcesses);
        // A gap longer than three seconds is treated as too stale for a CPU delta, so the text
        // falls back to the "still measuring" state.
        var recentlySampled = _last > 0 && now - _last <= 3;
        var collected = new Dictionary<int, (long Started, double Cpu)>();
        var samples = new List<ResourceProcessSample>();
        foreach (var id in processes)
        {
            var sample = ResourceProcessSampler.Read(id, root, renderers, audioProcesses);
            if (sample is null)
                continue;
            // CPU percent is the CPU-second delta divided by elapsed wall time times the processor
            // count; 0.8 extra CPU seconds over 1 second on 8 logical processors gives 10%. A
            // negative delta counts as zero, the result is clamped to 0 to 100, and there is no
            // value without a matching earlier sample.
            double? cpu = recentlySampled && _cpu.TryGetValue(id, out var previous) && previous.Started == sample.Started
                ? Math.Clamp(100.0 * Math.Max(0, sample.CpuSeconds - previous.Cpu) / ((now - _last) * Environment.ProcessorCount), 0, 100)
                : null;
            samples.Add(sample with { CpuPercent = cpu });
            collected[id] = (sample.Started, sample.CpuSeconds);
        }
        // Rebuilding the history only from this pass drops processes that exited or could not be
        // read.
        _cpu.Clear();
        foreach (var pair in collected) _cpu[pair.Key] = pair.Value;
        _last = now;
        Samples = samples;
        // The total adds the per-process percents, counting processes without a value as zero.
        var total = recentlySampled && samples.Any(sample => sample.CpuPercent is not null) ? $"CPU ca. {samples.Sum(sample => sample.CpuPercent ?? 0):0.0}%" : "CPU wird gemessen …";
        Summary = $"{total}   ·   RAM {ResourceProcessSampler.MemoryLabel(samples)}\nWallpaper Music insgesamt · {samples.Count} Prozesse · privater Arbeitsspeicher";
        Breakdown = string.Join('\n', samples.GroupBy(sample => sample.Group).Select(group => $"{group.Key}: {ResourceProcessSampler.MemoryLabel(group)} · {ResourceProcessSampler.CpuLabel(group)}"));
        ProcessDetails = string.Join('\n', samples.OrderBy(sample => sample.Group).ThenBy(sample => sample.Id).Select(sample => $"PID {sample.Id} · {sample.Name}.exe · {ResourceProcessSampler.MemoryLabel([sample])} · {ResourceProcessSampler.CpuLabel([sample])}"));
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice { public int Size; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description; public uint Flags; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Id; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Key; }
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool EnumDisplayDevices(string? device, uint index, ref DisplayDevice display, uint flags);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr window, StringBuilder name, int length);
    [StructLayout(LayoutKind.Sequential)] private struct NativeRect { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out NativeRect rect);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong(IntPtr window, int index);
    internal static IReadOnlyList<string> GraphicsAdapters()
    {
        var names = new List<string>();
        // At most 32 display entries are queried; the loop stops early at the first index the API
        // rejects.
        for (uint index = 0; index < 32; index++)
        {
            var display = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
            if (!EnumDisplayDevices(null, index, ref display, 0)) break;
            // Entries with flag bit 0x8 set or a blank description are skipped, and Distinct
            // removes adapters that appear once per output.
            if ((display.Flags & 0x00000008u) == 0 && !string.IsNullOrWhiteSpace(display.Description)) names.Add(display.Description);
        }
        return names.Distinct().ToArray();
    }

    internal static bool FullscreenForeground(DesktopLayout layout)
    {
        var window = GetForegroundWindow();
        // With no foreground window or a minimized one, there is nothing covering the wallpaper.
        if (window == IntPtr.Zero || IsIconic(window)) return false;
        GetWindowThreadProcessId(window, out var process);
        // The app's own windows never pause rendering.
        if (process == Environment.ProcessId) return false;
        var name = new StringBuilder(128);
        GetClassName(window, name, 128);
        if (!GetWindowRect(window, out var rectangle)) return false;
        // Style index -16 with mask 0xC00000 tests for a title bar, which sets hasCaption.
        return CoversWallpaper(name.ToString(), (GetWindowLong(window, -16) & 0xC00000) != 0,
            Rectangle.FromLTRB(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom),
            layout.Bounds);
    }

    internal static bool CoversWallpaper(string windowClass, bool hasCaption, Rectangle foreground, Rectangle wallpaper)
    {
        // Desktop and taskbar shell windows can span the wallpaper without hiding it.
        var desktop = windowClass is "Progman" or "WorkerW" or "SHELLDLL_DefView" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd";
        // Contains needs the whole wallpaper rectangle inside the window. A maximized window at
        // (-8,-8,1936,1096) does contain a 1920x1080 monitor, but its caption keeps the result
        // false.
        return !hasCaption && !desktop && foreground.Width > 0 && foreground.Height > 0 && foreground.Contains(wallpaper);
    }
}
