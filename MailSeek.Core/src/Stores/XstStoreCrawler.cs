/*
 * Indexes one mail store file into a SearchIndex, incrementally and in parallel. Crawl opens the
 * store once to list the folders under the detected mailbox root. It splits each folder into
 * fixed-size chunks and runs Process over them with Parallel.ForEach, each thread holding its own
 * open file and folder cache. Unchanged messages are only confirmed, changed ones are mapped and
 * written, and a timer commits periodically. Only a scan with every unit read and no I/O or stale
 * failure runs the deletion pass, which removes entries for items not seen.
 */
using System.Collections.Concurrent;
using MailSeek.Core.Diagnostics;
using MailSeek.Core.Indexing;
using XstReader;

namespace MailSeek.Core.Stores;

public sealed class XstStoreCrawler
{
    /// <summary>
    /// Returns Failed when the store cannot be opened or the parallel run throws anything but
    /// cancellation. Otherwise it returns the counts, with Completed set only for a full,
    /// failure-free scan. Cancellation yields an interrupted result instead of propagating.
    /// </summary>
    public CrawlResult Crawl(
        StoreFile store, SearchIndex index, CrawlOptions options,
        IProgress<CrawlProgress>? progress, CancellationToken ct,
        string? displayName = null)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var storeKey = store.Key;
        var storeName = string.IsNullOrWhiteSpace(displayName) ? store.Name : displayName;

        List<FolderInfo> folders;
        StoreState state;
        // Set when the folder walk could not list a folder's subfolders or read a subfolder's name
        // or count, or when a unit's folder or messages could not be read, whatever the error.
        var unreadUnit = false;
        // The catch also covers loading the saved state, so an unloadable state fails the crawl
        // like an unreadable file. The file opened here serves only the folder walk and is
        // disposed before workers start.
        try
        {
            state = index.LoadStoreState(storeKey);
            using var file = Open(store.Path);
            folders = EnumerateFolders(file, options, ref unreadUnit);
        }
        catch (Exception ex)
        {
            Log.Error($"[{storeName}] cannot open store: {ex.Message}");
            return CrawlResult.Failed(ex.Message, stopwatch.Elapsed);
        }

        var total = folders.Sum(f => f.Count);
        progress?.Report(new CrawlProgress(storeName, "Scanning", total, 0, 0, 0, 0, null));

        var units = new List<WorkUnit>();
        foreach (var folder in folders)
        {
            // Example: a folder of 1,200 items with ChunkSize 500 gives units (0,500), (500,500)
            // and (1000,200).
            for (var start = 0; start < folder.Count; start += options.ChunkSize)
                units.Add(new WorkUnit(folder, start, Math.Min(options.ChunkSize, folder.Count - start)));
        }
        // big folders first so workers are not left with one expensive unit at the end
        units.Sort((a, b) => b.Folder.Count.CompareTo(a.Folder.Count));

        // Used as concurrent sets with the byte values ignored: seen holds every node id met,
        // confirmedIds every document id kept or written.
        var seen = new ConcurrentDictionary<uint, byte>();
        var confirmedIds = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        var scanned = 0;
        var indexed = 0;
        var errors = 0;
        var ioFailure = false;
        var staleFailure = false;
        string? currentFolder = null;
        long lastReportTicks = 0;

        void Report(string phase, int deleted = 0)
            => progress?.Report(new CrawlProgress(storeName, phase, total,
                Volatile.Read(ref scanned), Volatile.Read(ref indexed), deleted,
                Volatile.Read(ref errors), currentFolder));

        // trackAllValues lets the finally block reach every thread's file through Values to
        // dispose it.
        using var files = new ThreadLocal<XstFile>(() => Open(store.Path, options), trackAllValues: true);
        using var folderCache = new ThreadLocal<Dictionary<uint, XstFolder>>(() => new Dictionary<uint, XstFolder>());
        var guard = new MemoryGuard(options.MinFreeBytes);
        var pausedReports = 0;

        // Commits every 45 seconds while workers run, logging rather than throwing on failure; the
        // finally block stops it before the last commit.
        using var periodicCommit = new Timer(static state =>
        {
            try { ((SearchIndex)state!).Commit(); }
            catch (Exception ex) { Log.Warn("periodic commit failed: " + ex.Message); }
        }, index, TimeSpan.FromSeconds(45), TimeSpan.FromSeconds(45));

        void Process(WorkUnit unit)
        {
            // Once any worker records an I/O or stale failure, every unit not yet started is
            // skipped.
            if (Volatile.Read(ref ioFailure) || Volatile.Read(ref staleFailure)) return;

            var pressure = guard.Check();
            if (pressure != MemoryPressure.Normal)
            {
                // drop heavy resources so they are rebuilt as needed
                if (files.IsValueCreated)
                {
                    try { files.Value!.Dispose(); } catch { }
                    files.Value = Open(store.Path, options);
                    folderCache.Value!.Clear();
                }
                if (pressure == MemoryPressure.Critical)
                {
                    // Counts pauses across threads so the warning is logged only for the first.
                    if (Interlocked.Increment(ref pausedReports) == 1)
                        Log.Warn($"[{storeName}] indexing paused: free memory below " +
                            MemoryStatus.Format(options.MinFreeBytes));
                    Report("Paused (low memory)");
                    guard.WaitForRecovery(ct, TimeSpan.FromMinutes(2));
                    Report("Indexing");
                }
            }

            var file = files.Value!;
            XstFolder folder;
            try
            {
                // A folder that cannot be resolved counts all of the unit's items as errors and
                // ends the unit.
                folder = Resolve(file, folderCache.Value!, unit.Folder);
            }
            catch (Exception ex)
            {
                Interlocked.Add(ref errors, unit.Count);
                Log.Warn($"[{storeName}] folder '{unit.Folder.Path}' unreadable: {ex.Message}");
                Volatile.Write(ref unreadUnit, true);
                if (IsIo(ex)) Volatile.Write(ref ioFailure, true);
                if (IsStale(ex)) Volatile.Write(ref staleFailure, true);
                return;
            }
            currentFolder = unit.Folder.Path;

            // Errors from listing messages are absorbed by SafeEnumerate; errors while advancing
            // are caught below and end this unit only.
            using var enumerator = SafeEnumerate(folder, unit, storeName, ref errors, ref unreadUnit);
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                XstMessage message;
                try
                {
                    if (!enumerator.MoveNext()) break;
                    message = enumerator.Current;
                }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref errors);
                    Log.Warn($"[{storeName}] enumeration failed in '{unit.Folder.Path}': {ex.Message}");
                    Volatile.Write(ref unreadUnit, true);
                    if (IsIo(ex)) Volatile.Write(ref ioFailure, true);
                    if (IsStale(ex)) Volatile.Write(ref staleFailure, true);
                    break;
                }

                var nid = message.NidValue;
                // Recorded before mapping, so an item that fails to map still counts as present
                // and survives the deletion pass.
                seen[nid] = 0;
                var version = XstMessageMapper.EffectiveVersion(message);
                var itemNo = Interlocked.Increment(ref scanned);

                // The item counts as unchanged when the saved entry has the same nonzero version
                // and no full reindex was asked for; its old document id is then just confirmed.
                // Version 0 always forces remapping.
                if (state.ByNid.TryGetValue(nid, out var prev) && prev.Version == version && version != 0
                    && !options.ReindexAll)
                {
                    confirmedIds[prev.Id] = 0;
                }
                else
                {
                    try
                    {
                        var doc = XstMessageMapper.Map(message, storeKey, storeName, unit.Folder.Path, options.Attachments);
                        // If the item's document id changed since the last crawl, the old document
                        // is deleted before the new one is added.
                        if (prev.Id != null && prev.Id != doc.Id) index.Delete(prev.Id);
                        index.AddOrUpdate(doc);
                        confirmedIds[doc.Id] = 0;
                        Interlocked.Increment(ref indexed);
                    }
                    catch (Exception ex)
                    {
                        Interlocked.Increment(ref errors);
                        Log.Warn($"[{storeName}] item {nid} in '{unit.Folder.Path}' failed: {ex.Message}");
                        // An I/O or stale failure ends this unit at once and, through the flag,
                        // all units not yet started; other errors are counted and the loop goes
                        // on.
                        if (IsIo(ex)) { Volatile.Write(ref ioFailure, true); return; }
                        if (IsStale(ex)) { Volatile.Write(ref staleFailure, true); return; }
                    }
                }

                // Progress is reported at most on every 200th scanned item, and only if over 400
                // ms have passed since the last report.
                if ((itemNo % 200) == 0)
                {
                    var now = Environment.TickCount64;
                    if (now - Interlocked.Read(ref lastReportTicks) > 400)
                    {
                        Interlocked.Exchange(ref lastReportTicks, now);
                        Report("Indexing");
                    }
                }
            }
        }

        var completed = false;
        try
        {
            var parallel = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, options.MaxDegreeOfParallelism),
                CancellationToken = ct,
            };
            Parallel.ForEach(units, parallel, Process);
            // An I/O or stale-data failure, or anything left unread, leaves completed false, which
            // keeps the deletion pass from removing items that were simply not read.
            completed = !ioFailure && !staleFailure && !unreadUnit;
        }
        catch (OperationCanceledException)
        {
            Log.Info($"[{storeName}] crawl cancelled");
        }
        catch (Exception ex)
        {
            Log.Error($"[{storeName}] crawl failed: {ex}");
            return CrawlResult.Failed(ex.Message, stopwatch.Elapsed);
        }
        finally
        {
            // Stops the timer before the per-thread files are disposed and before the final
            // commit.
            periodicCommit.Change(Timeout.Infinite, Timeout.Infinite);
            foreach (var f in files.Values)
            {
                try { f?.Dispose(); } catch { }
            }
        }

        // deletion pass: items no longer in this store; computed only on a complete scan
        var deleted = 0;
        if (completed)
        {
            Report("Removing deleted items");
            try
            {
                // Removes saved entries whose node id was never met, then ids without a node id
                // that were neither kept nor written; both loops iterate snapshot copies.
                foreach (var (nid, entry) in state.ByNid.ToArray())
                    if (!seen.ContainsKey(nid)) { index.Delete(entry.Id); deleted++; }
                foreach (var id in state.UnknownNidIds.ToArray())
                    if (!confirmedIds.ContainsKey(id)) { index.Delete(id); deleted++; }
            }
            catch (Exception ex)
            {
                Log.Warn($"[{storeName}] delete pass failed: " + ex.Message);
            }
        }

        // The final commit runs for completed, interrupted and cancelled crawls alike; a failure
        // is only logged.
        try { index.Commit(); }
        catch (Exception ex) { Log.Error("commit failed: " + ex.Message); }
        Report(completed ? "Done" : "Interrupted", deleted);
        Log.Info($"[{storeName}] {(completed ? "completed" : "interrupted")}: {scanned:N0} scanned, {indexed:N0} indexed, {deleted:N0} deleted, {errors:N0} errors in {stopwatch.Elapsed.TotalSeconds:F1}s");

        // The stale message wins when both flags are set; a crawl that was clean or merely left
        // units unread gets no message.
        return new CrawlResult(completed, total, scanned, indexed, deleted, errors, stopwatch.Elapsed,
            staleFailure ? "Changed while being read (Outlook was writing it); will try again later"
            : ioFailure ? "The file could not be read completely (locked or changed); will try again" : null);
    }

    private static XstFile Open(string path) => new(path) { ProcessSignedOrEncryptedOnLoad = false };

    /// <summary>
    /// Worker files get the configured block cache size, with negative values clamped to 0.
    /// </summary>
    private static XstFile Open(string path, CrawlOptions options)
        => new(path) { ProcessSignedOrEncryptedOnLoad = false, BlockCacheBytes = Math.Max(0, options.BlockCacheBytes) };

    /// <summary>
    /// Only the exception and its direct inner exception are inspected.
    /// </summary>
    private static bool IsIo(Exception ex)
        => ex is IOException || ex is UnauthorizedAccessException || ex.InnerException is IOException;

    private static bool IsStale(Exception ex)
        => ex is XstStaleDataException || ex.InnerException is XstStaleDataException;

    /// <summary>
    /// Returns an empty enumerator, counts the whole unit as errors and marks it unread when the
    /// folder's messages cannot be listed.
    /// </summary>
    private static IEnumerator<XstMessage> SafeEnumerate(XstFolder folder, WorkUnit unit, string storeName, ref int errors, ref bool unreadUnit)
    {
        try
        {
            // Skip and Take are deferred, so only errors raised by GetMessages itself are caught
            // here.
            return folder.GetMessages().Skip(unit.Start).Take(unit.Count).GetEnumerator();
        }
        catch (Exception ex)
        {
            Interlocked.Add(ref errors, unit.Count);
            Log.Warn($"[{storeName}] cannot read messages of '{unit.Folder.Path}': {ex.Message}");
            Volatile.Write(ref unreadUnit, true);
            return Enumerable.Empty<XstMessage>().GetEnumerator();
        }
    }

    private static XstFolder Resolve(XstFile file, Dictionary<uint, XstFolder> cache, FolderInfo info)
    {
        var key = info.NidChain[^1];
        if (cache.TryGetValue(key, out var cached)) return cached;
        var current = file.RootFolder;
        // The chain starts at the file's root and includes the node ids leading to the mailbox
        // root, so each step matches a direct child; every step is cached for later units.
        foreach (var nid in info.NidChain)
        {
            if (!cache.TryGetValue(nid, out var next))
            {
                next = current.Folders.FirstOrDefault(f => f.NidValue == nid)
                    ?? throw new InvalidOperationException($"folder {nid:X} not found under '{current.DisplayName}'");
                cache[nid] = next;
            }
            current = next;
        }
        return current;
    }

    /// <summary>
    /// NidChain lists node ids from the file's root down to the folder; Count is the folder's
    /// content count at walk time.
    /// </summary>
    private sealed record FolderInfo(string Path, uint[] NidChain, int Count);
    private sealed record WorkUnit(FolderInfo Folder, int Start, int Count);

    private List<FolderInfo> EnumerateFolders(XstFile file, CrawlOptions options, ref bool unreadFolder)
    {
        // Walking starts under the detected mailbox root with its chain as prefix, so paths are
        // relative to it while chains still resolve from the file's root.
        var (root, rootChain) = FindIpmRoot(file.RootFolder);
        var list = new List<FolderInfo>();
        Walk(root, "", rootChain, list, options, 0, ref unreadFolder);
        return list;
    }

    private static readonly string[] IpmMarkers =
        ["Inbox", "Sent Items", "Deleted Items", "Calendar", "Contacts", "Drafts", "Outbox"];

    /// <summary>
    /// Breadth-first search from the file's root for the folder whose direct children include the
    /// most marker names, compared case-insensitively.
    /// </summary>
    private static (XstFolder Folder, List<uint> Chain) FindIpmRoot(XstFolder root)
    {
        // the container of user folders: a shallow folder holding several mailbox markers
        XstFolder? best = null;
        var bestChain = new List<uint>();
        var bestScore = 0;
        var queue = new Queue<(XstFolder Folder, List<uint> Chain)>();
        queue.Enqueue((root, new List<uint>()));
        while (queue.Count > 0)
        {
            var (folder, chain) = queue.Dequeue();
            IEnumerable<XstFolder> subfolders;
            // A folder whose children cannot be listed is skipped without marking the crawl
            // incomplete, unlike in Walk.
            try { subfolders = folder.Folders.ToList(); } catch { continue; }
            var markers = 0;
            foreach (var sf in subfolders)
            {
                string name;
                try { name = sf.DisplayName ?? ""; } catch { continue; }
                if (IpmMarkers.Contains(name, StringComparer.OrdinalIgnoreCase)) markers++;
                // Only children up to three levels below the file root are queued; public-folder
                // roots and NON_IPM_SUBTREE are never searched.
                if (chain.Count < 3 && !name.StartsWith("Root - Public", StringComparison.OrdinalIgnoreCase)
                    && !name.Equals("NON_IPM_SUBTREE", StringComparison.OrdinalIgnoreCase))
                {
                    var childChain = new List<uint>(chain) { sf.NidValue };
                    queue.Enqueue((sf, childChain));
                }
            }
            if (markers > bestScore)
            {
                best = folder;
                bestChain = chain;
                bestScore = markers;
            }
            // The search stops once a folder has three markers, e.g. one holding Inbox, Drafts and
            // Calendar; only a strictly higher score replaces the best.
            if (bestScore >= 3) break;
        }
        // With no marker found, the file's root and an empty chain are used.
        return best != null ? (best, bestChain) : (root, new List<uint>());
    }

    private static void Walk(XstFolder folder, string path, List<uint> chain, List<FolderInfo> list, CrawlOptions options, int depth, ref bool unreadFolder)
    {
        if (depth > 40) return;
        IEnumerable<XstFolder> subfolders;
        try { subfolders = folder.Folders; }
        catch (Exception ex)
        {
            // The subtree goes unread, so the crawl cannot be complete.
            Log.Warn("cannot list subfolders of '" + path + "': " + ex.Message);
            unreadFolder = true;
            return;
        }

        foreach (var subfolder in subfolders)
        {
            string name;
            // An unreadable name skips that folder and its subtree and marks the crawl incomplete.
            try { name = (subfolder.DisplayName ?? "").Trim(); }
            catch { unreadFolder = true; continue; }
            if (name.Length == 0) name = "(unnamed)";
            // An excluded name drops the whole subtree, since recursion happens only for kept
            // folders.
            if (options.IsExcludedFolderName(name)) continue;
            var subPath = path.Length == 0 ? name : path + "\\" + name;
            // The shared chain is extended for this child, copied into its FolderInfo, passed down
            // and trimmed afterwards, so siblings never see each other's ids.
            chain.Add(subfolder.NidValue);

            var count = 0;
            // A count that cannot be read stays 0, which gives the folder no work units and leaves
            // the crawl incomplete.
            try { count = subfolder.ContentCount; }
            catch { unreadFolder = true; }

            list.Add(new FolderInfo(subPath, chain.ToArray(), count));
            Walk(subfolder, subPath, chain, list, options, depth + 1, ref unreadFolder);
            chain.RemoveAt(chain.Count - 1);
        }
    }
}
