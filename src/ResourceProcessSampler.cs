using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace WallpaperMusic;

/// <summary>
/// One reading of a process: Started (UTC ticks) tells a reused id apart, CpuSeconds is the total
/// CPU time so far, and PrivateWorkingSetBytes is null where Windows does not report it.
/// </summary>
internal sealed record ResourceProcessSample(int Id, string Name, string Group, long Started, double CpuSeconds, long? PrivateWorkingSetBytes, long TotalWorkingSetBytes)
{
    public double? CpuPercent { get; init; }
}

internal static class ResourceProcessSampler
{
    static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// The root, the renderers and every descendant of either, found by parent id; other processes
    /// are left out even when they carry the same name.
    /// </summary>
    public static IReadOnlyCollection<int> SelectProcesses(int root, IEnumerable<int> renderers, IReadOnlyList<AudioProcess> processes)
    {
        var selected = new HashSet<int>(renderers) { root };
        var pending = new Queue<int>(selected);
        while (pending.Count > 0)
        {
            var parent = pending.Dequeue();
            // Add returns false for a process already taken, so a parent loop ends.
            foreach (var child in processes.Where(process => process.Parent == parent))
                if (selected.Add(child.Id)) pending.Enqueue(child.Id);
        }
        return selected;
    }

    public static ResourceProcessSample? Read(int id, int root, IEnumerable<int> renderers, IReadOnlyList<AudioProcess> processes)
    {
        try
        {
            using var process = Process.GetProcessById(id);
            var started = process.StartTime.ToUniversalTime().Ticks;
            return new(id, process.ProcessName, Group(id, root, renderers.ToHashSet(), processes), started,
                process.TotalProcessorTime.TotalSeconds, PrivateWorkingSet(process), process.WorkingSet64);
        }
        // The process ended between the snapshot and this reading.
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    static string Group(int id, int root, HashSet<int> renderers, IReadOnlyList<AudioProcess> processes)
    {
        if (id == root) return "Client";
        var parents = processes.GroupBy(process => process.Id).ToDictionary(group => group.Key, group => group.First().Parent);
        var seen = new HashSet<int>();
        // Walks up the parents; a renderer on the way makes it part of that renderer's tree.
        for (var current = id; seen.Add(current); )
        {
            if (renderers.Contains(current)) return "Renderer";
            if (!parents.TryGetValue(current, out current)) break;
        }
        return "Hilfsprozesse";
    }

    public static long? PrivateTotal(IEnumerable<ResourceProcessSample> samples)
    {
        long total = 0;
        foreach (var sample in samples)
        {
            // A missing value makes the total unknown rather than too small.
            if (sample.PrivateWorkingSetBytes is not { } bytes) return null;
            total += bytes;
        }
        return total;
    }

    public static string MemoryLabel(IEnumerable<ResourceProcessSample> samples)
        => PrivateTotal(samples) is { } bytes ? $"{bytes / (1024d * 1024):0} MB" : "nicht messbar";

    public static string CpuLabel(IEnumerable<ResourceProcessSample> samples)
    {
        var list = samples.ToArray();
        return list.Length == 0 || list.Any(sample => sample.CpuPercent is null)
            ? "CPU wird gemessen …"
            : "CPU " + list.Sum(sample => sample.CpuPercent!.Value).ToString("0.0", German) + " %";
    }

    [StructLayout(LayoutKind.Sequential)]
    struct MemoryCounters
    {
        public uint Size, PageFaults;
        public nuint PeakWorkingSet, WorkingSet, QuotaPeakPaged, QuotaPaged, QuotaPeakNonPaged, QuotaNonPaged, Pagefile, PeakPagefile, Private, PrivateWorkingSet;
        public ulong SharedCommit;
    }
    [DllImport("psapi.dll", SetLastError = true)]
    static extern bool GetProcessMemoryInfo(nint process, ref MemoryCounters counters, uint size);

    static long? PrivateWorkingSet(Process process)
    {
        if (!OperatingSystem.IsWindows()) return null;
        // PROCESS_MEMORY_COUNTERS_EX2 carries the private working set; older Windows versions
        // refuse this size, and the value then stays unknown.
        var counters = new MemoryCounters { Size = (uint)Marshal.SizeOf<MemoryCounters>() };
        try { return GetProcessMemoryInfo(process.Handle, ref counters, counters.Size) ? (long)counters.PrivateWorkingSet : null; }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException) { return null; }
    }
}
