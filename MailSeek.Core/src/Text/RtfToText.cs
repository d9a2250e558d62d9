using System.Text;

namespace MailSeek.Core.Text;

/// <summary>
/// RTF to plain text: control words are read for the characters and breaks they stand for, and
/// groups that hold no text (font and colour tables, pictures, field instructions, ignorable
/// \* destinations) are skipped. HTML carried inside RTF (\fromhtml, as Outlook stores HTML
/// mail) is put back together from its \*\htmltag groups and converted as HTML.
/// </summary>
public static class RtfToText
{
    static RtfToText()
    {
        // \'xx escapes are bytes in a legacy code page.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>Destinations whose content is not part of the text.</summary>
    private static readonly HashSet<string> SkippedDestinations = new(StringComparer.Ordinal)
    {
        "fonttbl", "colortbl", "stylesheet", "info", "pict", "object", "objdata", "objclass",
        "themedata", "colorschememapping", "latentstyles", "datastore", "xmlnstbl", "listtable",
        "listoverridetable", "rsidtbl", "generator", "filetbl", "revtbl", "fldinst", "nonshppict",
        "header", "headerl", "headerr", "headerf", "footer", "footerl", "footerr", "footerf",
        "bkmkstart", "bkmkend", "xe", "tc", "userprops", "docvar", "pgdsctbl", "mmathPr",
    };

    private static readonly Dictionary<string, string> Symbols = new(StringComparer.Ordinal)
    {
        ["par"] = "\n", ["line"] = "\n", ["sect"] = "\n", ["page"] = "\n", ["row"] = "\n",
        ["tab"] = "\t", ["cell"] = "\t", ["emdash"] = "\u2014", ["endash"] = "\u2013",
        ["bullet"] = "\u2022", ["lquote"] = "\u2018", ["rquote"] = "\u2019",
        ["ldblquote"] = "\u201C", ["rdblquote"] = "\u201D", ["emspace"] = " ", ["enspace"] = " ",
        ["qmspace"] = " ",
    };

    private struct GroupState
    {
        public bool Skip;     // inside a destination that holds no text
        public bool HtmlRtf;  // inside \htmlrtf: RTF-only rendering of encapsulated HTML
        public int Uc;        // fallback characters written after each \uN
    }

    /// <summary>
    /// The text of <paramref name="rtf"/> (one char per byte, as Latin-1 gives it). \'xx escapes
    /// are decoded with <paramref name="encoding"/> when given (the message's code page), else
    /// with the document's \ansicpg, else windows-1252.
    /// </summary>
    public static string Convert(string rtf, Encoding? encoding)
    {
        if (string.IsNullOrEmpty(rtf)) return "";
        var codePage = encoding;
        var sb = new StringBuilder(rtf.Length / 2);
        var bytes = new List<byte>();
        var stack = new Stack<GroupState>();
        var state = new GroupState { Uc = 1 };
        bool fromHtml = false, ignorable = false;
        int fallback = 0; // characters still to skip after a \uN

        bool Visible() => !state.Skip && !(fromHtml && state.HtmlRtf);
        void Flush()
        {
            if (bytes.Count == 0) return;
            sb.Append((codePage ?? EncodingSetup.Windows1252).GetString(bytes.ToArray()));
            bytes.Clear();
        }

        int i = 0;
        while (i < rtf.Length)
        {
            char c = rtf[i++];
            switch (c)
            {
                case '{':
                    Flush();
                    stack.Push(state);
                    fallback = 0;
                    continue;
                case '}':
                    Flush();
                    if (stack.Count > 0) state = stack.Pop();
                    fallback = 0;
                    continue;
                case '\r' or '\n':
                    continue;
                case not '\\':
                    if (fallback > 0) { fallback--; continue; }
                    Flush();
                    if (Visible()) sb.Append(c);
                    continue;
            }
            if (i >= rtf.Length) break;

            char next = rtf[i];
            if (!char.IsAsciiLetter(next))
            {
                i++;
                if (next == '\'')
                {
                    // \'xx: one byte in the code page; a DBCS character is two of these in a row.
                    if (i + 2 <= rtf.Length && byte.TryParse(rtf.AsSpan(i, 2), System.Globalization.NumberStyles.HexNumber, null, out var b))
                    {
                        i += 2;
                        if (fallback > 0) fallback--;
                        else if (Visible()) bytes.Add(b);
                    }
                    continue;
                }
                if (fallback > 0) { fallback--; continue; }
                Flush();
                if (next == '*') { ignorable = true; continue; }
                if (!Visible()) continue;
                switch (next)
                {
                    case '\\' or '{' or '}': sb.Append(next); break;
                    case '~': sb.Append('\u00A0'); break;
                    case '_': sb.Append('-'); break;
                    case '\r' or '\n': sb.Append('\n'); break;
                }
                continue;
            }

            // A control word: letters, an optional signed number, and one optional space.
            int start = i;
            while (i < rtf.Length && char.IsAsciiLetter(rtf[i])) i++;
            string word = rtf[start..i];
            int? param = null;
            int numStart = i;
            if (i < rtf.Length && (rtf[i] == '-' || char.IsAsciiDigit(rtf[i])))
            {
                i++;
                while (i < rtf.Length && char.IsAsciiDigit(rtf[i])) i++;
                if (int.TryParse(rtf.AsSpan(numStart, i - numStart), out var n)) param = n;
            }
            if (i < rtf.Length && rtf[i] == ' ') i++;

            if (word == "bin")
            {
                // Raw binary data follows; it is never text.
                i = (int)Math.Min(rtf.Length, (long)i + Math.Max(0, param ?? 0));
                continue;
            }
            if (fallback > 0) { fallback--; continue; }
            Flush();

            if (ignorable)
            {
                ignorable = false;
                // Unknown \* destinations are skipped, except the tags of encapsulated HTML.
                if (!(fromHtml && word == "htmltag")) state.Skip = true;
                continue;
            }
            switch (word)
            {
                case "ansicpg" when encoding is null && param > 0:
                    try { codePage = Encoding.GetEncoding(param.Value); } catch (ArgumentException) { } catch (NotSupportedException) { }
                    break;
                case "fromhtml":
                    fromHtml = param != 0;
                    break;
                case "htmlrtf":
                    state.HtmlRtf = param != 0;
                    break;
                case "uc":
                    state.Uc = Math.Max(0, param ?? 1);
                    break;
                case "u" when param is not null:
                    if (Visible()) sb.Append((char)(param < 0 ? param.Value + 65536 : param.Value));
                    fallback = state.Uc;
                    break;
                default:
                    if (SkippedDestinations.Contains(word)) state.Skip = true;
                    else if (Visible() && Symbols.TryGetValue(word, out var s)) sb.Append(s);
                    break;
            }
        }
        Flush();
        return fromHtml ? HtmlToText.Convert(sb.ToString()) : TextUtil.NormalizeWhitespace(sb.ToString());
    }
}
