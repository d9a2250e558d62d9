namespace MailSeek.Core.Stores;

/// <summary>
/// Memory gate for the crawl: when free RAM drops below the floor, the crawl
/// waits (bounded) for it to recover.
/// </summary>
public sealed class MemoryGuard(long minFreeBytes)
{
	private readonly long _minFree = minFreeBytes;

	public MemoryPressure Check()
	{
		// A floor of zero or less turns the guard off.
		if (_minFree <= 0) return MemoryPressure.Normal;
		// The cached reading (2000 milliseconds) keeps frequent checks cheap; the wait
		// loop below queries fresh each time.
		long avail = Diagnostics.SystemMemory.QueryCached(2000).AvailableBytes;
		// Tight starts below 1.5 times the floor. For example, a 1 GB floor gives Critical under 1
		// GB and Tight under 1.5 GB.
		return avail < _minFree ? MemoryPressure.Critical
			: avail < _minFree * 3 / 2 ? MemoryPressure.Tight
			: MemoryPressure.Normal;
	}

	/// <summary>Wait until free RAM recovers to 3/2 of the floor; bounded by
	/// <paramref name="maxWait"/> or cancellation.</summary>
	public void WaitForRecovery(CancellationToken ct, TimeSpan maxWait)
	{
		var deadline = DateTime.UtcNow + maxWait;
		// On timeout the method just returns, and the caller continues while memory may still be
		// low.
		while (DateTime.UtcNow < deadline)
		{
			ct.ThrowIfCancellationRequested();
			// Recovery needs the Tight threshold, not just the floor, so the crawl does not resume
			// only to pause again at once.
			if (Diagnostics.SystemMemory.Query().AvailableBytes >= _minFree * 3 / 2) return;
			Thread.Sleep(1000);
		}
	}
}

/// <summary>Per-store crawl progress update.</summary>
public sealed record CrawlProgress(
	string StoreName,
	string Phase,
	int Total,
	int Scanned,
	int Indexed,
	int Deleted,
	int Errors,
	string CurrentFolder);
