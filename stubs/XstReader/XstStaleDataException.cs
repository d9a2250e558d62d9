// Part of a stand-in for the XstReader library: it reads a JSON description of a store, not real
// .pst/.ost files (see README.md, "stubs/XstReader").
namespace XstReader;

/// <summary>
/// The store changed while it was being read. Callers catch it to retry later; the stand-in reads
/// the whole description at once when a file opens, so it never reads stale data and never throws
/// this.
/// </summary>
public sealed class XstStaleDataException(string message) : Exception(message);
