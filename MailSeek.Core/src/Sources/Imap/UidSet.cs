using System.Text;

namespace MailSeek.Core.Sources.Imap;

/// <summary>A set of message uids as compact text: runs of consecutive uids as <c>first:last</c>,
/// separated by commas, as IMAP writes them ("1:4,7,9:12").</summary>
public static class UidSet
{
    public static string Encode(IEnumerable<uint> uids)
    {
        var sb = new StringBuilder();
        uint start = 0, last = 0;
        var open = false;
        foreach (var uid in uids.Distinct().Order())
        {
            if (open && uid == last + 1) { last = uid; continue; }
            if (open) Append(sb, start, last);
            start = last = uid;
            open = true;
        }
        if (open) Append(sb, start, last);
        return sb.ToString();
    }

    static void Append(StringBuilder sb, uint start, uint last)
    {
        if (sb.Length > 0) sb.Append(',');
        sb.Append(start);
        if (last != start) sb.Append(':').Append(last);
    }

    /// <summary>The uids the text names; a piece that is not a number or a run is skipped.</summary>
    public static SortedSet<uint> Decode(string? text)
    {
        var set = new SortedSet<uint>();
        foreach (var piece in (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var colon = piece.IndexOf(':');
            if (colon < 0)
            {
                if (uint.TryParse(piece, out var single)) set.Add(single);
            }
            else if (uint.TryParse(piece[..colon], out var a) && uint.TryParse(piece[(colon + 1)..], out var b))
            {
                for (var uid = Math.Min(a, b); ; uid++)
                {
                    set.Add(uid);
                    if (uid == Math.Max(a, b)) break;
                }
            }
        }
        return set;
    }
}
