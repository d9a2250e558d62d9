using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using MailKit;
using MimeKit;
using MimeKit.Cryptography;
using MailSeek.Core.Diagnostics;
using MailSeek.Core.Indexing;
using MailSeek.Core.Models;
using MailSeek.Core.Search;
using MailSeek.Core.Settings;
using MailSeek.Core.Sources.Msg;
using MailSeek.Core.Stores;
using MailSeek.Core.Text;

namespace MailSeek.Core.Sources;

/// <summary>
/// A folder of mail files: mbox files, .eml and .msg messages, such as a Thunderbird profile's
/// mail tree or a mailbox export. The source walks the folder itself: every mbox inside it is a
/// folder of the tree, its directory structure is the folder hierarchy, and each message is
/// identified by its file and its position in it.
///
/// Nothing is written into the folder, so a crawl is strictly read-only. Conversations are
/// grouped by normalised subject.
/// </summary>
public sealed class MailboxFolderSource : IMailSource
{
    /// <summary>A file-backed folder holds rfc822 mail, so every document from an mbox or eml
    /// carries this one message class.</summary>
    public const string MessageClass = "IPM.Note";

    private readonly string _root;

    public MailboxFolderSource(string path)
    {
        // The trailing separator is trimmed so Key and relative paths come out the same whether or
        // not the caller typed one.
        _root = System.IO.Path.GetFullPath(path).TrimEnd('\\', '/');
    }

    public string Key => StoreKey.For(_root);
    public string Path => _root;
    public string Kind => "mailbox";
    public bool IsDirectory => Directory.Exists(_root);
    public bool Exists => IsDirectory || File.Exists(_root);
    public string DefaultDisplayName
    {
        get
        {
            // A Thunderbird profile's mail tree is labelled after the application; the plain leaf
            // is the fallback for anything else.
            if (_root.Contains("\\Thunderbird\\Profiles\\", StringComparison.OrdinalIgnoreCase))
                return "Thunderbird";
            var leaf = System.IO.Path.GetFileName(_root);
            return leaf.Length > 0 ? leaf : _root;
        }
    }

    /// <summary>Total bytes of the mail files, for the store list. Measured with the same walk
    /// a crawl does, so an mbox of many messages reports its real size rather than the handful
    /// of bytes a path naming a file would be.</summary>
    public long Length
    {
        get
        {
            // Any error partway through the walk reports 0 rather than a partial sum.
            try { return EnumerateMailFiles().Sum(f => f.Info.Length); }
            catch { return 0; }
        }
    }

    public StoreAccess Probe()
        => Exists ? new StoreAccess(true, false, null)
                  : new StoreAccess(false, false, IsDirectory ? "Folder not found" : "File or folder not found");

    public SourceStamp Stamp()
    {
        DateTime? max = null;
        // Total bytes and newest write time over every mail file; a change to either is what
        // signals the folder needs another crawl. Both stay at null and 0 when the walk throws
        // before any file is seen.
        long len = 0;
        try
        {
            foreach (var f in EnumerateMailFiles())
            {
                len += f.Info.Length;
                if (max is null || f.Info.LastWriteTimeUtc > max) max = f.Info.LastWriteTimeUtc;
            }
        }
        catch
        {
            // An unreadable folder keeps whatever was recorded before.
        }
        return new SourceStamp(max, len);
    }

    /// <summary>Extensions that are never a message on their own: index files, databases, the
    /// other files Thunderbird keeps, and attachments carried beside the profile. A saved
    /// attachment is not an mbox just because it happens to start with "From " at some byte;
    /// the magic test below is only for files that could plausibly be a mailbox.</summary>
    private static readonly string[] MboxExtensions = { ".mbox", ".mbx" };
    private static readonly string[] IgnoredExtensions =
    {
        ".msf", ".dat", ".sqlite", ".json", ".ini", ".txt", ".log", ".html", ".htm", ".xml",
        ".js", ".png", ".jpg", ".gif", ".pdf", ".zip", ".db", ".lock", ".bak", ".tmp",
    };

    /// <summary>
    /// One candidate file. <paramref name="IsMbox"/> is what says the length is the sum of a
    /// run of <c>From </c> separated messages rather than one message; the scanner and the
    /// reader both have to agree on that.
    /// </summary>
    public sealed record MailFile(FileInfo Info, string RelativePath, bool IsMbox, bool IsMsg = false);

    /// <summary>
    /// Walks the assigned folder and yields its mail files. Hidden and system files are
    /// skipped.
    /// </summary>
    public IEnumerable<MailFile> EnumerateMailFiles()
    {
        if (!IsDirectory)
        {
            var fi = new FileInfo(_root);
            if (!fi.Exists) yield break;
            if (Classify(fi, out var mbox, out var msg))
                yield return new MailFile(fi, fi.Name, mbox, msg);
            yield break;
        }

        // An explicit stack rather than recursion keeps deep trees off the call stack. The order
        // of visiting is depth-first and follows no defined sort.
        var pending = new Stack<string>();
        pending.Push(_root);
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            IEnumerable<string> entries;
            try { entries = Directory.EnumerateFileSystemEntries(dir); }
            catch { continue; } // unreadable directories are skipped, not fatal

            foreach (var entry in entries)
            {
                FileInfo fi;
                try
                {
                    if (Directory.Exists(entry)) { pending.Push(entry); continue; }
                    fi = new FileInfo(entry);
                }
                catch { continue; }
                // Directories are pushed before the attribute test, so a hidden directory is still
                // walked; only hidden or system files are skipped.
                if ((fi.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                if (Classify(fi, out var mbox, out var msg))
                    yield return new MailFile(fi, System.IO.Path.GetRelativePath(_root, fi.FullName), mbox, msg);
            }
        }
    }

    /// <summary>
    /// Decides whether a file that is already known to exist is an mbox, an eml, a msg, or
    /// nothing the folder contributes.
    /// </summary>
    private static bool Classify(FileInfo fi, out bool isMbox, out bool isMsg)
    {
        isMbox = false;
        isMsg = false;
        // A zero-length file is dropped before any extension test, so an empty .eml or .mbox is
        // never listed either.
        if (fi.Length == 0) return false; // an empty placeholder from an interrupted save

        var ext = fi.Extension;
        if (ext.Equals(".eml", StringComparison.OrdinalIgnoreCase)) return true;
        if (ext.Equals(".msg", StringComparison.OrdinalIgnoreCase)) { isMsg = true; return true; }
        if (MboxExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase)) { isMbox = true; return true; }
        if (ext.Length > 0 && IgnoredExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
            return false;

        // An extensionless or otherwise unknown file has to look like the start of an mbox
        // before it is treated as one — an mbox is nothing but messages laid end to end, so
        // "the first five bytes are From-space" is the whole test.
        if (ext.Length > 0 && ext.Length <= 5 && !ext.Equals(".mbox", StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            // ReadWrite sharing lets the mail program keep writing the file while it is inspected.
            using var fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            Span<byte> head = stackalloc byte[5];
            // One Read may return fewer bytes than asked; a short read is treated as not an mbox.
            if (fs.Read(head) == 5
                && head[0] == 'F' && head[1] == 'r' && head[2] == 'o' && head[3] == 'm' && head[4] == ' ')
            {
                isMbox = true;
                return true;
            }
        }
        catch
        {
            // fall through: an unreadable candidate contributes nothing
        }
        return false;
    }

    /// <summary>
    /// The folder path a message belongs to: the part of its file path that is a folder (the
    /// file's own name included only for an mbox, whose folder <em>is</em> that file). Thunderbird's
    /// <c>folder.sbd</c> subfolder directories are real folders to their user, so the <c>.sbd</c>
    /// suffix is dropped and the folder name kept as a component of the path.
    /// </summary>
    public static string FolderPathOf(string relativePath, bool isMbox)
    {
        // Example: "Inbox.sbd\Work" as an mbox gives "Inbox\Work"; an eml at "a.sbd\b\x.eml" gives
        // "a\b". A file at the root that is not an mbox gets "Inbox".
        var parts = (System.IO.Path.GetDirectoryName(relativePath) ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.EndsWith(".sbd", StringComparison.OrdinalIgnoreCase) ? p[..^4] : p)
            .ToList();
        if (isMbox)
        {
            var name = System.IO.Path.GetFileName(relativePath);
            // Only known mbox extensions are stripped, so an extensionless Thunderbird mbox keeps
            // its whole name.
            if (MboxExtensions.Contains(System.IO.Path.GetExtension(name), StringComparer.OrdinalIgnoreCase))
                name = System.IO.Path.GetFileNameWithoutExtension(name);
            parts.Add(name);
        }
        return parts.Count > 0 ? string.Join('\\', parts) : "Inbox";
    }

    /// <summary>
    /// A 32-bit key for a message: an FNV-1a hash of the relative path (case-insensitive),
    /// extended with a per-message key — the Message-ID, or the position in the file — when one
    /// is given. The path is always part of the hash, so the same message in two different files
    /// gets two keys, and duplicates within one file are told apart by the message key.
    /// </summary>
    public static uint NidOf(string relativePath, string? messageKey = null)
    {
        // FNV-1a 32-bit offset basis; each character is XORed in, then multiplied by the FNV
        // prime.
        uint h = 2166136261;
        // Lower-casing first makes paths that differ only in case hash alike, matching the
        // case-insensitive cache dictionary.
        foreach (var c in relativePath.ToLowerInvariant())
        {
            h ^= c;
            h *= 16777619;
        }
        if (messageKey is not null)
        {
            // A separator byte so "a" + "bc" cannot collide with "ab" + "c".
            h ^= 1;
            h *= 16777619;
            foreach (var c in messageKey)
            {
                h ^= c;
                h *= 16777619;
            }
        }
        // Zero is remapped to 1 so a computed key is never 0.
        return h == 0 ? 1u : h;
    }

    /// <summary>
    /// <see cref="NidOf"/> for a message read in this crawl, moved on to the next free key while
    /// another message holds that one: 32-bit keys collide now and then in a large folder, and two
    /// messages under one key would be one document.
    /// </summary>
    private static uint ClaimNid(Dictionary<uint, string> owners, string relativePath, string? messageKey = null)
    {
        var nid = NidOf(relativePath, messageKey);
        var owner = relativePath + "\n" + messageKey;
        while (owners.TryGetValue(nid, out var held) && held != owner) nid = nid == uint.MaxValue ? 1 : nid + 1;
        owners[nid] = owner;
        return nid;
    }

    /// <summary>
    /// What the state file remembers about one file, so a message can be located again later for
    /// the preview and the open, neither of which supplies the path. Offsets are not kept; a
    /// linear <c>From </c> scan of the file puts the message back.
    /// </summary>
    private sealed class FileRecord
    {
        public long WriteTimeTicks { get; set; }
        public long Length { get; set; }
        public bool Mbox { get; set; }
        public bool Msg { get; set; }
        public List<uint> Nids { get; set; } = new();
    }

    private sealed class ScanCache
    {
        public Dictionary<string, FileRecord> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Where the folder-to-path mapping is kept between runs. It lives in the application's own
    /// data directory, not in the mailbox folder, so the crawl stays read-only.
    /// </summary>
    private string CachePath => System.IO.Path.Combine(AppPaths.DataDir, "mailbox-state", Key + ".json");

    private ScanCache LoadCache()
    {
        try
        {
            if (File.Exists(CachePath))
                return JsonSerializer.Deserialize<ScanCache>(File.ReadAllText(CachePath)) ?? new ScanCache();
        }
        catch (Exception ex)
        {
            // A cache that cannot be read forfeits the fast path; it never forfeits the data,
            // because the messages themselves are still on disk and a full scan rebuilds it.
            Log.Debug($"mailbox cache unreadable ({ex.Message}); rescanning");
        }
        return new ScanCache();
    }

    private void SaveCache(ScanCache cache)
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(CachePath)!);
            // The cache is written in one call with no temporary file; a failed save is only
            // logged and the next crawl rescans.
            File.WriteAllText(CachePath, JsonSerializer.Serialize(cache));
        }
        catch (Exception ex)
        {
            Log.Warn("mailbox cache not saved: " + ex.Message);
        }
    }

    public CrawlResult Crawl(SearchIndex index, CrawlOptions options, IProgress<CrawlProgress>? progress,
        CancellationToken ct, string? displayName)
    {
        var sw = Stopwatch.StartNew();
        var name = string.IsNullOrWhiteSpace(displayName) ? DefaultDisplayName : displayName;
        if (!Exists)
            return CrawlResult.Failed("Folder not found", sw.Elapsed);

        StoreState state;
        List<MailFile> files;
        try
        {
            state = index.LoadStoreState(Key);
            files = EnumerateMailFiles().ToList();
        }
        catch (Exception ex)
        {
            Log.Error($"[{name}] cannot scan folder: {ex.Message}");
            return CrawlResult.Failed(ex.Message, sw.Elapsed);
        }

        var priorCache = LoadCache();
        var cache = new ScanCache();
        var seenNids = new HashSet<uint>();
        // Who holds each Nid in this crawl: a file taken whole from the cache, or one message.
        var owners = new Dictionary<uint, string>();
        int scanned = 0, indexedNew = 0, errors = 0;
        bool ioFailure = false;
        int total = files.Count;

        if (progress is not null)
            progress.Report(new CrawlProgress(name, "Scanning", total, 0, 0, 0, 0, null));

        bool completed = false;
        try
        {
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();

                var record = new FileRecord
                {
                    WriteTimeTicks = file.Info.LastWriteTimeUtc.Ticks,
                    Length = file.Info.Length,
                    Mbox = file.IsMbox,
                    Msg = file.IsMsg,
                };

                // The fast path is taken only when the file looks the same on disk and every Nid
                // it produced last time is still in the index at this file's write time, and no
                // message read before it in this crawl holds one of them. Any missing, stale or taken
                // Nid sends the whole file back through ReadFile.
                if (!options.ReindexAll && priorCache.Files.TryGetValue(file.RelativePath, out var prior)
                    && prior.WriteTimeTicks == record.WriteTimeTicks
                    && prior.Length == record.Length
                    && prior.Mbox == record.Mbox
                    && prior.Msg == record.Msg
                    && prior.Nids.All(n => state.ByNid.TryGetValue(n, out var s) && s.Version == record.WriteTimeTicks)
                    && !prior.Nids.Any(owners.ContainsKey))
                {
                    // Unchanged since the last run and every message in it is already indexed at
                    // this version — nothing to open, nothing to re-index. This is the common case on
                    // every crawl after the first.
                    record.Nids = prior.Nids;
                    foreach (var n in prior.Nids) { seenNids.Add(n); owners[n] = file.RelativePath; }
                    scanned += prior.Nids.Count;
                }
                else
                {
                    try
                    {
                        foreach (var doc in ReadFile(file, record.WriteTimeTicks, options.Attachments, name, owners))
                        {
                            ct.ThrowIfCancellationRequested();
                            scanned++;
                            seenNids.Add(doc.Nid);
                            record.Nids.Add(doc.Nid);

                            // A missing entry leaves stored at its default, so stored.Id is null
                            // and nothing is deleted before the add.
                            if (!state.ByNid.TryGetValue(doc.Nid, out var stored) || stored.Version != doc.Version || options.ReindexAll)
                            {
                                // A document stored under a different id for this Nid is removed
                                // first, so the index does not hold the message twice.
                                if (stored.Id is not null && stored.Id != doc.Id)
                                    index.Delete(stored.Id);
                                index.AddOrUpdate(doc);
                                indexedNew++;
                            }
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // One unreadable file must never kill a crawl that has already indexed
                        // many others; a read error leaves the pass incomplete, though.
                        errors++;
                        Log.Warn($"[{name}] {file.RelativePath}: {ex.Message}");
                        if (ex is IOException) ioFailure = true;
                    }
                }

                // Recorded even for a file whose messages failed to parse, so an unchanged file is
                // not re-opened every run only to fail the same way again.
                cache.Files[file.RelativePath] = record;

                if (progress is not null)
                    progress.Report(new CrawlProgress(name, "Indexing", total, scanned, indexedNew, 0, errors,
                        FolderPathOf(file.RelativePath, file.IsMbox)));
            }
            completed = !ioFailure;
        }
        catch (OperationCanceledException)
        {
            Log.Info($"[{name}] crawl cancelled");
        }
        catch (Exception ex)
        {
            Log.Error($"[{name}] crawl failed: {ex}");
            return CrawlResult.Failed(ex.Message, sw.Elapsed);
        }

        int deleted = 0;
        // Deletions and the cache save happen only after a full pass. A cancelled crawl, or one
        // that could not read a file, has not seen every Nid, and deleting the unseen ones would
        // drop messages that are still on disk.
        if (completed)
        {
            if (progress is not null)
                progress.Report(new CrawlProgress(name, "Removing deleted items", total, scanned, indexedNew, 0, errors, null));

            foreach (var (nid, _) in state.ByNid)
            {
                if (!seenNids.Contains(nid))
                {
                    index.Delete(state.ByNid[nid].Id);
                    deleted++;
                }
            }
            // Documents indexed without a usable Nid cannot be matched to a message, so they
            // are removed.
            foreach (var id in state.UnknownNidIds)
            {
                index.Delete(id);
                deleted++;
            }

            SaveCache(cache);
        }

        // Commit runs even after a cancellation, so documents added before the stop are kept.
        try { index.Commit(); }
        catch (Exception ex) { Log.Error("commit failed: " + ex.Message); }

        if (progress is not null)
            progress.Report(new CrawlProgress(name, completed ? "Done" : "Interrupted", total, scanned, indexedNew, deleted, errors, null));

        Log.Info($"[{name}] {(completed ? "completed" : "interrupted")}: {scanned:N0} scanned, {indexedNew:N0} indexed, {deleted:N0} deleted, {errors:N0} errors in {sw.Elapsed.TotalSeconds:F1}s");
        // Scanned counts messages, so an unchanged mbox adds its prior Nid count without being
        // opened.
        return new CrawlResult(completed, scanned, scanned, indexedNew, deleted, errors, sw.Elapsed);
    }

    /// <summary>
    /// Every message in a file, as a document. An mbox is streamed message by message through
    /// MimeKit's parser, which copes with the From_ lines, ">From " quoting and non-ASCII octets
    /// that hand-splitting the file would get wrong; an eml or a msg is one message.
    /// </summary>
    private IEnumerable<MailDocument> ReadFile(MailFile file, long version, AttachmentIndexOptions attachments, string storeName,
        Dictionary<uint, string> owners)
    {
        var folder = FolderPathOf(file.RelativePath, file.IsMbox);

        if (file.IsMsg)
        {
            var message = MsgFile.Parse(file.Info.FullName);
            yield return MapMsg(message, ClaimNid(owners, file.RelativePath), version, file.Info.Length, folder, storeName, attachments,
                file.Info.LastWriteTime);
            yield break;
        }

        if (!file.IsMbox)
        {
            MimeMessage msg;
            using (var fs = new FileStream(file.Info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                msg = MimeMessage.Load(fs);
            // An eml is one message, so it is keyed by its path alone.
            yield return Map(msg, ClaimNid(owners, file.RelativePath), version, file.Info.Length, folder, storeName, attachments,
                file.Info.LastWriteTime);
            yield break;
        }

        using var stream = new FileStream(file.Info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16);
        var parser = new MimeParser(stream, MimeFormat.Mbox);
        int ordinal = 0;
        while (!parser.IsEndOfStream)
        {
            var offset = parser.Position;
            MimeMessage msg;
            try { msg = parser.ParseMessage(); }
            catch (Exception ex) when (ex is not IOException)
            {
                // A corrupt message is skipped, not fatal — the parser resynchronises on the next
                // From_ line — but it is logged so it does not go missing without trace. A read
                // error is no corrupt message, and ends the file's read.
                Log.Debug($"[{storeName}] {file.RelativePath} message {ordinal}: {ex.Message}");
                // If a failed parse left the stream where it was, another attempt would fail at
                // the same spot forever, so the walk stops instead of spinning.
                if (parser.Position <= offset) break;
                // The ordinal still advances past a skipped message so that later positional keys
                // ("#n") match the same messages on every crawl that skips it the same way.
                ordinal++;
                continue;
            }
            // No Message-ID means no way to recognise this message in a later crawl, so its
            // position in the file is the fallback key — stable because the crawl never rewrites the file.
            var key = !string.IsNullOrEmpty(msg.MessageId) ? msg.MessageId : "#" + ordinal;
            // Size is the span of bytes the parser consumed for this message, clamped at zero so a
            // position that did not advance never yields a negative size.
            yield return Map(msg, ClaimNid(owners, file.RelativePath, key), version, Math.Max(0, parser.Position - offset), folder, storeName, attachments, file.Info.LastWriteTime);
            ordinal++;
        }
    }

    private MailDocument Map(MimeMessage m, uint nid, long version, long size, string folder, string storeName,
        AttachmentIndexOptions attachments, DateTime fallbackDate)
    {
        var sender = m.From.Mailboxes.FirstOrDefault();
        var subject = m.Subject ?? "";
        var body = m.TextBody;
        // The HTML part is converted only when there is no usable plain text part.
        if (string.IsNullOrWhiteSpace(body) && !string.IsNullOrEmpty(m.HtmlBody))
            body = Text.HtmlToText.Convert(m.HtmlBody);

        var attachmentNames = new List<string>();
        var attachmentText = new StringBuilder();

        foreach (var part in m.Attachments)
        {
            var name = NameOf(part);
            if (name.Length == 0) continue;
            attachmentNames.Add(name);

            if (part is not MimePart mp) continue;
            // The first size check uses the encoded stream length. After decoding, the real size
            // is checked again against the per-attachment limit.
            if (!attachments.Accepts(name, ContentLength(mp))) continue;

            try
            {
                using var ms = new MemoryStream();
                mp.Content.DecodeTo(ms);
                if (ms.Length > attachments.MaxBytesPerAttachment) continue;
                var txt = AttachmentText.Extract(name, ms.ToArray(), attachments.MaxCharsPerMessage);
                // MaxCharsPerMessage caps the total for the message, not each attachment. Each
                // chunk is cut to what is left, and the newline after it may go just past the cap.
                if (txt.Length > 0 && attachmentText.Length < attachments.MaxCharsPerMessage)
                    attachmentText.Append(txt, 0, Math.Min(txt.Length, attachments.MaxCharsPerMessage - attachmentText.Length)).Append('\n');
            }
            catch (Exception ex)
            {
                Log.Debug($"attachment {name}: {ex.Message}");
            }
        }

        // A missing Date header (default value) falls back to the file's write time.
        var date = m.Date == default ? fallbackDate : m.Date.LocalDateTime;
        // The Message-ID is stored in angle brackets whatever form it arrived in, so both mapping
        // paths produce the same form.
        var messageId = string.IsNullOrEmpty(m.MessageId) ? null
            : m.MessageId.StartsWith('<') ? m.MessageId : "<" + m.MessageId + ">";
        return new MailDocument
        {
            Id = MailDocumentIds.ForNid(Key, nid),
            StoreKey = Key,
            StoreName = storeName,
            Nid = nid,
            Version = version,
            InternetMessageId = messageId,
            Kind = "mail",
            MessageClass = MessageClass,
            Subject = subject,
            FromName = sender?.Name ?? "",
            FromAddress = sender?.Address ?? "",
            To = m.To.Mailboxes.Select(x => new Party(x.Name ?? "", x.Address ?? "")).ToList(),
            Cc = m.Cc.Mailboxes.Select(x => new Party(x.Name ?? "", x.Address ?? "")).ToList(),
            Bcc = m.Bcc.Mailboxes.Select(x => new Party(x.Name ?? "", x.Address ?? "")).ToList(),
            Date = DateTime.SpecifyKind(date, DateTimeKind.Local),
            Modified = DateTime.SpecifyKind(fallbackDate, DateTimeKind.Local),
            FolderPath = folder,
            Body = body ?? "",
            HasAttachments = attachmentNames.Count > 0,
            AttachmentNames = attachmentNames,
            AttachmentText = attachmentText.ToString(),
            ThreadKey = ThreadKey.FromSubject(subject),
            Size = (int)Math.Min(size, int.MaxValue),
            // Messages from mail files are always treated as read.
            IsRead = true,
        };
    }

    /// <summary>A .msg carries its own message class and read state, so both are taken from
    /// the file.</summary>
    private MailDocument MapMsg(MsgMessage m, uint nid, long version, long size, string folder, string storeName,
        AttachmentIndexOptions attachments, DateTime fallbackDate)
    {
        var names = new List<string>();
        var text = new StringBuilder();
        foreach (var a in m.Attachments)
        {
            if (a.Name.Length == 0) continue;
            names.Add(a.Name);
            if (a.Data is not { Length: > 0 } data) continue;
            // A .msg attachment's size is the decoded byte count, so a single size check covers
            // both limits.
            if (!attachments.Accepts(a.Name, data.Length) || data.Length > attachments.MaxBytesPerAttachment) continue;
            try
            {
                var txt = AttachmentText.Extract(a.Name, data, attachments.MaxCharsPerMessage);
                if (txt.Length > 0 && text.Length < attachments.MaxCharsPerMessage)
                    text.Append(txt, 0, Math.Min(txt.Length, attachments.MaxCharsPerMessage - text.Length)).Append('\n');
            }
            catch (Exception ex)
            {
                Log.Debug($"attachment {a.Name}: {ex.Message}");
            }
        }

        var date = m.Date ?? fallbackDate;
        var messageId = string.IsNullOrEmpty(m.InternetMessageId) ? null
            : m.InternetMessageId.StartsWith('<') ? m.InternetMessageId : "<" + m.InternetMessageId + ">";
        return new MailDocument
        {
            Id = MailDocumentIds.ForNid(Key, nid),
            StoreKey = Key,
            StoreName = storeName,
            Nid = nid,
            Version = version,
            InternetMessageId = messageId,
            Kind = KindOfClass(m.MessageClass),
            MessageClass = m.MessageClass,
            Subject = m.Subject,
            FromName = m.FromName,
            FromAddress = m.FromAddress,
            To = m.To.Select(r => new Party(r.Name, r.Address)).ToList(),
            Cc = m.Cc.Select(r => new Party(r.Name, r.Address)).ToList(),
            Bcc = m.Bcc.Select(r => new Party(r.Name, r.Address)).ToList(),
            Date = DateTime.SpecifyKind(date, DateTimeKind.Local),
            Modified = DateTime.SpecifyKind(m.Modified ?? fallbackDate, DateTimeKind.Local),
            FolderPath = folder,
            Body = m.Body,
            HasAttachments = names.Count > 0,
            AttachmentNames = names,
            AttachmentText = text.ToString(),
            ThreadKey = ThreadKey.FromSubject(m.Subject),
            Size = (int)Math.Min(size, int.MaxValue),
            IsRead = m.IsRead,
        };
    }

    private static string KindOfClass(string messageClass)
    {
        if (messageClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase)
            || messageClass.StartsWith("IPM.Schedule", StringComparison.OrdinalIgnoreCase)) return "appointment";
        if (messageClass.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase)) return "contact";
        if (messageClass.StartsWith("IPM.Task", StringComparison.OrdinalIgnoreCase)) return "task";
        if (messageClass.StartsWith("IPM.StickyNote", StringComparison.OrdinalIgnoreCase)) return "note";
        return "mail";
    }

    private static PreviewContent PreviewMsg(MailFile file)
    {
        var m = MsgFile.Parse(file.Info.FullName);
        var attachments = new List<AttachmentPreview>();
        foreach (var a in m.Attachments)
        {
            if (a.Name.Length == 0) continue;
            if (a.IsEmbeddedMessage) { attachments.Add(new AttachmentPreview(a.Name, a.Size, "", "attached message")); continue; }
            if (!AttachmentText.IsSupported(a.Name)) { attachments.Add(new AttachmentPreview(a.Name, a.Size, "", "preview not available for this file type")); continue; }
            // A 30 MiB cap keeps a preview from pulling very large attachments into memory.
            if (a.Data is null || a.Size > 30 * 1024 * 1024) { attachments.Add(new AttachmentPreview(a.Name, a.Size, "", "too large to preview")); continue; }
            var txt = AttachmentText.Extract(a.Name, a.Data, 200_000);
            attachments.Add(new AttachmentPreview(a.Name, a.Size, txt, txt.Length == 0 ? "no readable text" : null));
        }
        return new PreviewContent { Body = m.Body, Html = string.IsNullOrWhiteSpace(m.Html) ? null : m.Html, Attachments = attachments, Source = "mail file" };
    }

    /// <summary>
    /// The name an attachment is known by: MimeKit's own <c>FileName</c>, falling back to the
    /// <c>Content-Type</c> name parameter. An embedded message has no name of its own and is
    /// reported as <c>message.eml</c>; any other part without a name gives an empty string.
    /// </summary>
    private static string NameOf(MimeEntity part)
    {
        if (part is MimePart p)
            return p.FileName ?? p.ContentType?.Name ?? "";
        return part is MessagePart ? "message.eml" : "";
    }

    private static long ContentLength(MimePart part)
    {
        try { return part.Content?.Stream?.Length ?? 0; }
        catch { return 0; }
    }

    /// <summary>Where a message lives according to the last crawl: its file and its position
    /// in it. Null when the message is not one this source has seen, or the file has gone.</summary>
    private (MailFile File, int Ordinal)? Locate(uint nid)
    {
        foreach (var (relativePath, record) in LoadCache().Files)
        {
            // The index of the Nid in the record is used as its position in the file, so Nids must
            // be recorded in file order. That only holds when a file's messages were all read
            // without skips, because a skipped message adds no Nid.
            var ordinal = record.Nids.IndexOf(nid);
            if (ordinal < 0) continue;

            // When the source is a single file, every record points at that file itself.
            var fullPath = IsDirectory ? System.IO.Path.Combine(_root, relativePath) : _root;
            var fi = new FileInfo(fullPath);
            // The first record holding the Nid decides; a missing file ends the search rather than
            // trying another record.
            if (!fi.Exists) return null;
            return (new MailFile(fi, relativePath, record.Mbox, record.Msg), ordinal);
        }
        return null;
    }

    /// <summary>
    /// Reads one message back out of its file. An eml is the file; an mbox has to be walked
    /// from its start, because there is no index of message offsets to seek to.
    /// </summary>
    private static MimeMessage? LoadMessage(MailFile file, int ordinal)
    {
        using var stream = new FileStream(file.Info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16);

        // An eml holds exactly one message.
        if (!file.IsMbox) return MimeMessage.Load(stream);

        var parser = new MimeParser(stream, MimeFormat.Mbox);
        int i = 0;
        while (!parser.IsEndOfStream)
        {
            var msg = parser.ParseMessage();
            // The count includes only messages that parse; a parse failure here throws out of the
            // walk, and the caller turns that into no preview.
            if (i++ == ordinal) return msg;
        }
        return null; // the file has been compacted or edited since the crawl
    }

    public PreviewContent? TryPreview(SearchHit hit)
    {
        try
        {
            var located = Locate(hit.Nid);
            if (located is null) return null;

            // A .msg carries its parts in its own structures; there is no RFC822 message to
            // hand MimeKit, so it is decoded in place.
            if (located.Value.File.IsMsg) return PreviewMsg(located.Value.File);

            var msg = LoadMessage(located.Value.File, located.Value.Ordinal);
            if (msg is null) return null;

            // Here HTML is converted only when there is no text part at all, unlike Map, which
            // also converts when the text part is blank.
            var body = msg.TextBody ?? (string.IsNullOrEmpty(msg.HtmlBody) ? "" : HtmlToText.Convert(msg.HtmlBody));
            var attachments = new List<AttachmentPreview>();
            foreach (var part in msg.Attachments)
            {
                var name = NameOf(part);
                if (name.Length == 0) continue;
                // Any non-MimePart attachment with a name, which in practice is an embedded
                // message, is listed without text.
                if (part is not MimePart mp)
                {
                    attachments.Add(new AttachmentPreview(name, 0, "", "attached message"));
                    continue;
                }
                var len = ContentLength(mp);
                if (!AttachmentText.IsSupported(name))
                {
                    attachments.Add(new AttachmentPreview(name, len, "", "preview not available for this file type"));
                    continue;
                }
                if (len > 30 * 1024 * 1024)
                {
                    attachments.Add(new AttachmentPreview(name, len, "", "too large to preview"));
                    continue;
                }
                // This is decoded without a try block; a failure here abandons the whole preview
                // through the outer catch.
                using var ms = new MemoryStream();
                mp.Content.DecodeTo(ms);
                var txt = AttachmentText.Extract(name, ms.ToArray(), 200_000);
                attachments.Add(new AttachmentPreview(name, ms.Length, txt, txt.Length == 0 ? "no readable text" : null));
            }

            return new PreviewContent
            {
                Body = body,
                // What the message asked to be seen as, kept apart from the extracted text so
                // the preview can draw it in a sandboxed frame without disturbing Body.
                Html = string.IsNullOrWhiteSpace(msg.HtmlBody) ? null : msg.HtmlBody,
                Attachments = attachments,
                Source = "mail file",
            };
        }
        catch (Exception ex)
        {
            Log.Debug($"mailbox preview: {ex.Message}");
            return null;
        }
    }

    /// <summary>A mailbox folder is only ever read, never written, so the actions the other
    /// sources offer do not apply to its messages.</summary>
    public Task<ActionOutcome> ActAsync(SearchHit hit, MailAction action)
        => Task.FromResult(ActionOutcome.Failed(MailActions.Title(action) +
            " works for messages in Outlook data files. This message lives in a mail folder; open it and act on it in your mail program instead."));

    /// <summary>Opens the message in the default mail handler. An eml or msg is already a valid
    /// file for association; an mbox message is copied out to a scratch .eml first, because an
    /// mbox has no extension the shell can route on.</summary>
    public Task<string?> OpenAsync(SearchHit hit)
    {
        try
        {
            var located = Locate(hit.Nid);
            if (located is null)
                return Task.FromResult<string?>("The message file could not be found. It may have been moved or deleted since it was indexed.");

            var path = located.Value.File.Info.FullName;
            if (located.Value.File.IsMbox)
            {
                var msg = LoadMessage(located.Value.File, located.Value.Ordinal);
                if (msg is null) return Task.FromResult<string?>("The message is no longer in the mailbox file.");
                var dir = System.IO.Path.Combine(AppPaths.DataDir, "opened");
                Directory.CreateDirectory(dir);
                // The scratch file is named after the Nid, so opening the same message again
                // overwrites it; FileMode.Create truncates it first.
                path = System.IO.Path.Combine(dir, $"{hit.Nid}.eml");
                using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
                msg.WriteTo(fs);
            }
            // UseShellExecute hands the path to the shell, so the file's association picks the
            // mail program.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return Task.FromResult<string?>(null);
        }
        catch (Exception ex)
        {
            return Task.FromResult<string?>(ex.Message);
        }
    }

    /// <summary>
    /// Where Thunderbird keeps its mail trees: <c>%APPDATA%\Thunderbird\Profiles\&lt;random&gt;.&lt;name&gt;\Mail</c>
    /// for POP accounts and <c>ImapMail</c> for IMAP. This only looks for the folders on disk,
    /// which is what makes it useful as a suggested source rather than an integration.
    /// </summary>
    public static IReadOnlyList<string> FindThunderbirdMailFolders()
    {
        var found = new List<string>();
        try
        {
            var profiles = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Thunderbird", "Profiles");
            if (!Directory.Exists(profiles)) return found;
            // Each profile can hold both a POP tree and an IMAP tree, and each one that exists is
            // suggested on its own. Any error simply ends the search with whatever was found so
            // far.
            foreach (var profile in Directory.EnumerateDirectories(profiles))
                foreach (var mailDir in new[] { "Mail", "ImapMail" })
                {
                    var p = System.IO.Path.Combine(profile, mailDir);
                    if (Directory.Exists(p)) found.Add(p);
                }
        }
        catch
        {
        }
        return found;
    }
}
