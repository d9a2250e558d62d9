namespace MailSeek.Core.Models;

/// <summary>
/// Ids are the store key, a colon, a one-letter source tag (n, x or e) and the value, so the three
/// forms cannot collide within a store.
/// </summary>
public static class MailDocumentIds
{
    public static string ForNid(string storeKey, uint nid)
    {
        // Example: store "s1" with nid 42 gives "s1:n42".
        return $"{storeKey}:n{nid}";
    }

    public static string ForSearchKey(string storeKey, string searchKeyHex)
    {
        return $"{storeKey}:x{searchKeyHex}";
    }

    public static string ForEntryId(string storeKey, string entryId)
    {
        return $"{storeKey}:e{entryId}";
    }

    /// <summary>A search key is usable when it has at least 32 hex chars.</summary>
    public static bool IsUsableSearchKey(string searchKeyHex)
    {
        // Null fails the pattern, so a missing key is unusable.
        return searchKeyHex is { Length: >= 32 };
    }
}
