using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace MailSeek.Core.Text;

/// <summary>
/// The key that groups the messages of one conversation (the index's "thread" field, searched
/// with thread:KEY): the conversation id in hex when the store has one, else the normalised
/// subject in base64.
/// </summary>
public static class ThreadKey
{
    /// <summary>
    /// The conversation id wins; without it the GUID in the conversation index header (bytes
    /// 6-21, which every reply copies) stands in. That GUID is what Outlook derives the id from
    /// when it tracks the index, so both routes give the same key for one conversation. Without
    /// either, the subject decides; a null subject (items that are not mail) gives "".
    /// </summary>
    public static string For(byte[]? conversationId, byte[]? conversationIndex, string? subject = null)
    {
        if (conversationId is { Length: > 0 }) return TextUtil.Hex(conversationId);
        // A header starts with reserved byte 0x01, then a 5-byte time, then the 16-byte GUID.
        if (conversationIndex is { Length: >= 22 } && conversationIndex[0] == 0x01)
            return TextUtil.Hex(conversationIndex[6..22]);
        return subject is null ? "" : FromSubject(subject);
    }

    // Reply and forward markers as mail programs in several languages write them, with an
    // optional counter ("Re[2]:", "RE(3):") and an ASCII or full-width colon.
    private static readonly Regex Prefix = new(
        @"^\s*(?:re|fw|fwd|aw|wg|sv|vs|vb|antw|doorst|rif|r|tr|ref|odp|enc|res|rv|ynt|atb)\s*(?:\[\d+\]|\(\d+\))?\s*[:：]\s*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The subject's key: reply/forward prefixes stripped (repeatedly), whitespace collapsed, case
    /// folded, cut to 200 characters (keys must stay indexable terms), as unpadded URL-safe base64
    /// so the key is one searchable word. "" for an empty subject.
    /// </summary>
    public static string FromSubject(string? subject)
    {
        if (string.IsNullOrWhiteSpace(subject)) return "";
        var s = subject;
        for (Match m; (m = Prefix.Match(s)).Success;) s = s[m.Length..];
        s = string.Join(' ', s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToLower(CultureInfo.InvariantCulture);
        if (s.Length == 0) return "";
        if (s.Length > 200) s = s[..200];
        return System.Buffers.Text.Base64Url.EncodeToString(Encoding.UTF8.GetBytes(s));
    }

    /// <summary>The bytes of a hex string (as property accessors hand binary values); null when
    /// it is not hex.</summary>
    public static byte[]? FromHex(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        hex = hex.Trim();
        if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = hex[2..];
        try { return hex.Length % 2 == 0 && hex.Length > 0 ? System.Convert.FromHexString(hex) : null; }
        catch (FormatException) { return null; }
    }
}
