namespace MailSeek.Core.Stores;

/// <summary>
/// Crawl tuning.
/// </summary>
public sealed class CrawlOptions
{
	/// <summary>
	/// Parallel store workers: half the processor count, clamped to 2..16.
	/// </summary>
	public int MaxDegreeOfParallelism { get; set; } = DefaultParallelism();

	/// <summary>
	/// Max changed documents per commit batch. Smaller = lower RAM at the cost
	/// of more commits.
	/// </summary>
	public int ChunkSize { get; set; } = 400;

	/// <summary>
	/// Folder names never indexed. Matched exactly, and as an exact prefix
	/// followed by " (" so numbered duplicates are covered (e.g. "Sync Issues"
	/// also skips "Sync Issues (1)").
	/// </summary>
	public System.Collections.Generic.HashSet<string> ExcludedFolderNames { get; set; }
		= DefaultExcludedFolders();

	/// <summary>
	/// The junk folder's spellings; skipped unless IndexJunk is set.
	/// </summary>
	public static readonly string[] JunkFolderNames = { "Junk Email", "Junk E-mail", "Junk", "Spam" };

	/// <summary>Index junk folders too (skipped by default).</summary>
	public bool IndexJunk { get; set; }

	public bool ReindexAll { get; set; }

	/// <summary>Block cache size in bytes (64 MB by default).</summary>
	public long BlockCacheBytes { get; set; } = 64L * 1024 * 1024;

	/// <summary>Pause the crawl while free RAM is below this (MemoryGuard). 1 GB by default.</summary>
	public long MinFreeBytes { get; set; } = 1L * 1024 * 1024 * 1024;

	/// <summary>Opt-in attachment text extraction (default off).</summary>
	public Text.AttachmentIndexOptions Attachments { get; set; } = Text.AttachmentIndexOptions.Off;

	/// <summary>Stamp of the current extraction profile.</summary>
	public string ProfileStamp => ProfileStampFor(Attachments);

	/// <summary>
	/// Profile stamp for an explicit options value.
	/// </summary>
	public static string ProfileStampFor(Text.AttachmentIndexOptions attachments)
		=> $"v2;{attachments.Stamp}";

	public static int DefaultParallelism()
		=> Math.Clamp(Environment.ProcessorCount / 2, 2, 16);

	/// <summary>
	/// Only these three values come from the profile; every other setting keeps its default.
	/// </summary>
	public static CrawlOptions FromProfile(Settings.PerformanceProfile profile) => new()
	{
		MaxDegreeOfParallelism = profile.Threads,
		BlockCacheBytes = (long)profile.BlockCacheMB * 1024 * 1024,
		MinFreeBytes = profile.MinFreeBytes,
	};

	public static HashSet<string> DefaultExcludedFolders()
		=> new(StringComparer.OrdinalIgnoreCase)
		{
			// Mailbox system folders, contact folders and other non-mail roots.
			"Sync Issues",
			"Conversation Action Settings",
			"Quick Step Settings",
			"PersonMetadata",
			"Yammer Root",
			"ExternalContacts",
			"GAL Contacts",
			"Recipient Cache",
			"Organizational Contacts",
			"Companies",
			"PeopleCentricConversation Buddies",
			"Files",
			"Suggested Contacts",
			"Reminders",
			"Spooler Queue",
		};

	/// <summary>
	/// Name match: exact (OrdinalIgnoreCase) or an exact prefix followed
	/// directly by " (". The " (" guard keeps prefix matching from
	/// over-reaching into siblings like "Spammish".
	/// </summary>
	public bool IsExcludedFolderName(string name)
	{
		if (string.IsNullOrEmpty(name)) return false;
		if (ExcludedFolderNames.Contains(name)) return true;
		// paren > 0 requires a non-empty prefix, so a name starting with " (" never matches an
		// empty entry.
		var paren = name.IndexOf(" (", StringComparison.Ordinal);
		// Only the part before the first " (" is compared: "Sync Issues (1)" gives "Sync Issues".
		if (paren > 0 && ExcludedFolderNames.Contains(name[..paren])) return true;
		// Junk spellings are skipped unless IndexJunk is set.
		if (!IndexJunk)
			foreach (var jn in JunkFolderNames)
				if (name.Equals(jn, StringComparison.OrdinalIgnoreCase)
					|| name.StartsWith(jn + " (", StringComparison.OrdinalIgnoreCase))
					return true;
		return false;
	}
}
