namespace MailSeek.Core.Settings;

using MailSeek.Core.Diagnostics;

/// <summary>
/// Resolved performance choices — the named profile plus any per-value overrides.
/// </summary>
/// <param name="Name">Profile name for display (`auto`, `min`, `max`, `custom`).</param>
/// <param name="Threads">Concurrent index writers per store.</param>
/// <param name="BlockCacheMB">Lucene block cache, one per thread per store.</param>
/// <param name="IndexBufferMB">Pages buffered in RAM before flush, per store.</param>
/// <param name="ServerGC">Whether the .NET server garbage collector was requested.</param>
/// <param name="MinFreeBytes">Free system memory to hold off for during indexing.</param>
public sealed record PerformanceProfile(
    string Name,
    int Threads,
    int BlockCacheMB,
    int IndexBufferMB,
    bool ServerGC,
    long MinFreeBytes)
{
    const long MB = 1048576L;

    const long GB = 1024L * MB;

    /// <summary>Fixed per-store cost: Lucene readers, the `.pst`/`.ost` B-tree cache and the
    /// writer's in-memory document structures — roughly what a small on-disk store holds once
    /// opened. Everything else the estimate counts (write buffer, block cache, per-thread
    /// overhead) follows from the settings.</summary>
    const long BaseProcessBytes = 250 * MB;

    /// <summary>Modelled overhead of one extra indexing thread, on top of its block cache.</summary>
    const long PerThreadPagesBytes = 100 * MB;

    /// <summary>
    /// Rough peak memory (bytes) this configuration can hold while indexing one store.
    /// An estimate, not a measurement.
    /// </summary>
    public long EstimatedPeakBytes => BaseProcessBytes
        + IndexBufferMB * MB
        + Threads * (BlockCacheMB * MB + PerThreadPagesBytes);

    /// <summary>
    /// Resolves the profile the app should actually run under, from persisted settings.
    /// `auto` tracks the machine it is running on: re-derived every launch against live
    /// memory, so moving from a 32GB desktop to an 8GB laptop auto-tunes to the laptop.
    /// </summary>
    /// <param name="settings">Persisted settings (performance section).</param>
    /// <param name="memory">Memory snapshot to resolve against; null queries the running system.</param>
    public static PerformanceProfile Resolve(AppSettings settings, MemoryStatus? memory = null)
    {
        // A null snapshot falls back to a live query, so tests can pass a fixed MemoryStatus and
        // get repeatable profiles.
        var m = memory ?? SystemMemory.Query();
        int cores = SystemMemory.LogicalCores;
        // The auto profile is computed even for min and max, because custom mode fills every unset
        // value from it.
        PerformanceProfile auto = Recommend(m, cores);
        // A missing profile name means auto, and matching ignores case; any unrecognised name also
        // lands on auto through the default branch.
        string mode = (settings.PerformanceProfile ?? "auto").ToLowerInvariant();
        switch (mode)
        {
            case "min":
                return MinimalFor(m);
            case "max":
                return MaximumFor(m, cores);
            case "custom":
            {
                // Each value falls back to the auto value for anything the user left unset,
                // so a custom config can still change just one knob.
                int threads = settings.Threads > 0 ? Math.Clamp(settings.Threads, 1, 64) : auto.Threads;
                // A value of zero or less means unset; anything set is clamped, so 2000 becomes
                // 1024 and 1 becomes 4.
                int cache = settings.BlockCacheMB > 0 ? Math.Clamp(settings.BlockCacheMB, 4, 1024) : auto.BlockCacheMB;
                int buffer = settings.IndexBufferMB > 0 ? Math.Clamp(settings.IndexBufferMB, 16, 2048) : auto.IndexBufferMB;
                // Unlike the numeric knobs, ServerGC is nullable, so an explicit false is kept and
                // only null inherits from auto.
                bool gc = settings.ServerGC ?? auto.ServerGC;
                // The setting is in MB and the profile holds bytes, so 2048 becomes 2,147,483,648.
                long floor = settings.MinFreeMemoryMB > 0 ? settings.MinFreeMemoryMB * MB : auto.MinFreeBytes;
                return new PerformanceProfile("custom", threads, cache, buffer, gc, floor);
            }
            default:
                return auto;
        }
    }

    /// <summary>The `auto` profile: derived from live memory and core count, shrunk to fit.</summary>
    public static PerformanceProfile Recommend(MemoryStatus memory, int cores)
    {
        // Budget against the machine's size, not its momentary free space: Windows treats idle
        // memory as reclaimable cache, and tuning to whatever happens to be free right now would
        // leave an otherwise idle 32GB desktop running an 8GB profile.
        long basis = Math.Max(memory.TotalBytes, 2L * GB);
        // The budget is a quarter of total memory, further capped at 60% of free memory, but never
        // below 512 MB of free allowance. With 16 GB total and 4 GB free, that is min(4 GB, 2.4
        // GB) = 2.4 GB.
        long budget = Math.Min(basis / 4, Math.Max(memory.AvailableBytes * 6 / 10, 512L * MB));
        // The tiers go by total memory with a 2 GB floor, so any machine under 8 GB gets the
        // smallest cache and buffer.
        int cacheMB = basis >= 32L * GB ? 64 : basis >= 16L * GB ? 32 : basis >= 8L * GB ? 16 : 8;
        int bufferMB = basis >= 32L * GB ? 256 : basis >= 16L * GB ? 128 : basis >= 8L * GB ? 64 : 32;

        // Each extra thread costs its block cache plus a fixed 100 MB, so on a 16 GB machine that
        // is 32 + 100 = 132 MB.
        long perThread = cacheMB * MB + PerThreadPagesBytes;
        // This can go negative on small machines; the clamp below still grants one thread.
        long spare = budget - bufferMB * MB - BaseProcessBytes;
        // At most half the cores, and no more threads than the spare budget pays for.
        int threads = (int)Math.Clamp(Math.Min(cores / 2, spare / perThread), 1, 16);

        // Server GC only on large machines with many cores.
        bool serverGc = basis >= 32L * GB && cores >= 8;
        // The floor is 8% of total memory with a 1 GB minimum; 32 GB gives about 2.56 GB, while 8
        // GB gives 1 GB.
        long minFree = Math.Max(1L * GB, basis * 8 / 100);
        return new PerformanceProfile("auto", threads, cacheMB, bufferMB, serverGc, minFree);
    }

    /// <summary>
    /// Explicit `max`: one thread per core (2–32), a larger cache and write buffer on machines
    /// with 16GB or more, and a smaller memory floor.
    /// </summary>
    /// <param name="memory">Memory snapshot to resolve against.</param>
    /// <param name="cores">Logical cores.</param>
    public static PerformanceProfile MaximumFor(MemoryStatus memory, int cores)
    {
        // The same 2 GB floor as auto keeps an unreported or tiny total from selecting nonsense
        // tiers.
        long basis = Math.Max(memory.TotalBytes, 2L * GB);
        // Max takes a thread per logical core rather than half, with at least 2 even on a
        // single-core machine.
        int threads = Math.Clamp(cores, 2, 32);
        int cacheMB = basis >= 16L * GB ? 128 : 32;
        int bufferMB = basis >= 16L * GB ? 512 : 128;
        return new PerformanceProfile(
            "max",
            threads,
            cacheMB,
            bufferMB,
            ServerGC: basis >= 16L * GB && cores >= 4,
            MinFreeBytes: Math.Max(1L * GB, basis * 5 / 100));
    }

    /// <summary>
    /// Explicit `min`: two quiet threads, a thin cache, workstation GC and a generous memory
    /// floor — slow, but it stays out of the way while the user works.
    /// </summary>
    /// <param name="memory">Memory snapshot to resolve against.</param>
    public static PerformanceProfile MinimalFor(MemoryStatus memory)
    {
        long basis = Math.Max(memory.TotalBytes, 2L * GB);
        // The floor is 10% of total memory with a 768 MB minimum, so 16 GB gives about 1.6 GB.
        return new PerformanceProfile("min", 2, 8, 32, ServerGC: false, MinFreeBytes: Math.Max(768L * MB, basis * 10 / 100));
    }

    /// <summary>
    /// One-line human-readable summary of these settings.
    /// </summary>
    public string Describe()
        => $"{Threads} thread{(Threads == 1 ? "" : "s")}, {BlockCacheMB} MB block cache per thread, "
           + $"{IndexBufferMB} MB index write buffer, {(ServerGC ? "server" : "workstation")} GC, "
           + $"pause below {MemoryStatus.Format(MinFreeBytes)} free";
}
