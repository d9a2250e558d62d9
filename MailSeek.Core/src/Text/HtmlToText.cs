using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MailSeek.Core.Text;

/// <summary>
/// HTML to searchable plain text: tags go, scripts and styles go with their content, block
/// elements break lines, entities are decoded. Not a renderer: layout is only kept as far as
/// line breaks help reading a preview.
/// </summary>
public static class HtmlToText
{
    static HtmlToText()
    {
        // Mail HTML is routinely in a legacy charset (windows-1252, iso-8859-x, koi8-r, ...).
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Whether a link's address is written after its text ("text &lt;https://host/path&gt;"), so
    /// a search for the site also finds mail that only links to it.
    /// </summary>
    public static bool LinkAddresses { get; set; } = true;

    /// <summary>Elements whose content is never text.</summary>
    private static readonly HashSet<string> SkippedElements = new(StringComparer.OrdinalIgnoreCase)
        { "script", "style", "title", "noscript", "template", "xml", "object", "svg" };

    /// <summary>Elements that start and end on their own line.</summary>
    private static readonly HashSet<string> BlockElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "div", "tr", "li", "ul", "ol", "dl", "dt", "dd", "table", "thead", "tbody", "tfoot",
        "h1", "h2", "h3", "h4", "h5", "h6", "blockquote", "pre", "hr", "address", "center", "section",
        "article", "header", "footer", "nav", "aside", "main", "figure", "figcaption", "form",
        "fieldset", "caption", "body", "html",
    };

    private static readonly HashSet<string> ParagraphElements = new(StringComparer.OrdinalIgnoreCase)
        { "p", "h1", "h2", "h3", "h4", "h5", "h6" };

    /// <summary>The text of an HTML document or fragment, whitespace normalised.</summary>
    public static string Convert(string? html)
    {
        if (string.IsNullOrEmpty(html)) return "";
        var sb = new StringBuilder(html.Length / 2);
        var text = new StringBuilder();
        int pre = 0;
        string? href = null;  // the open link's address
        int linkStart = 0;    // where the open link's text starts in sb

        void FlushText()
        {
            if (text.Length == 0) return;
            var decoded = WebUtility.HtmlDecode(text.ToString());
            text.Clear();
            if (pre > 0) { sb.Append(decoded); return; }
            // Outside <pre> any run of whitespace, line ends included, shows as one space.
            foreach (char c in decoded)
            {
                if (char.IsWhiteSpace(c) && c != '\u00A0')
                {
                    if (sb.Length > 0 && sb[^1] is not (' ' or '\n' or '\t')) sb.Append(' ');
                }
                else sb.Append(c);
            }
        }

        int i = 0;
        while (i < html.Length)
        {
            char c = html[i];
            if (c != '<' || i + 1 >= html.Length || !IsTagStart(html[i + 1]))
            {
                text.Append(c);
                i++;
                continue;
            }
            FlushText();

            if (string.CompareOrdinal(html, i, "<!--", 0, 4) == 0)
            {
                // Comments include Outlook's conditional <!--[if mso]> blocks.
                int close = html.IndexOf("-->", i + 4, StringComparison.Ordinal);
                i = close < 0 ? html.Length : close + 3;
                continue;
            }
            if (html[i + 1] is '!' or '?')
            {
                // <!DOCTYPE>, <![CDATA[ ]]>, <?xml ?>
                int close = html.IndexOf('>', i);
                i = close < 0 ? html.Length : close + 1;
                continue;
            }

            int end = TagEnd(html, i);
            var tag = html.AsSpan(i + 1, end - i - 1);
            i = end + 1;
            bool closing = tag.Length > 0 && tag[0] == '/';
            if (closing) tag = tag[1..];
            string name = TagName(tag);
            if (name.Length == 0) continue;

            if (!closing && SkippedElements.Contains(name) && !tag.TrimEnd().EndsWith("/"))
            {
                int close = html.IndexOf("</" + name, i, StringComparison.OrdinalIgnoreCase);
                i = close < 0 ? html.Length : TagEnd(html, close) + 1;
                continue;
            }

            if (name.Equals("a", StringComparison.OrdinalIgnoreCase))
            {
                if (!closing)
                {
                    var m = Href.Match(tag.ToString());
                    href = m.Success ? m.Groups["v"].Value : null;
                    linkStart = sb.Length;
                }
                else if (href is not null)
                {
                    AppendLink(sb, href, linkStart);
                    href = null;
                }
                continue;
            }
            if (name.Equals("pre", StringComparison.OrdinalIgnoreCase)) pre = Math.Max(0, pre + (closing ? -1 : 1));

            // Each <br> is a line break of its own; nested blocks share theirs, and paragraphs and
            // headings are set apart by an empty line.
            if (name.Equals("br", StringComparison.OrdinalIgnoreCase)) sb.Append('\n');
            else if (BlockElements.Contains(name)) LineBreaks(sb, ParagraphElements.Contains(name) ? 2 : 1);
            else if (name.Equals("td", StringComparison.OrdinalIgnoreCase) || name.Equals("th", StringComparison.OrdinalIgnoreCase))
            {
                if (!closing) sb.Append('\t');
            }
        }
        FlushText();
        if (href is not null) AppendLink(sb, href, linkStart);
        return TextUtil.NormalizeWhitespace(sb.ToString());
    }

    /// <summary>Ends the output with at least <paramref name="lines"/> line breaks.</summary>
    private static void LineBreaks(StringBuilder sb, int lines)
    {
        int have = 0;
        for (int k = sb.Length - 1; k >= 0 && sb[k] is '\n' or ' ' or '\t'; k--)
            if (sb[k] == '\n') have++;
        for (; have < lines; have++) sb.Append('\n');
    }

    private static void AppendLink(StringBuilder sb, string href, int linkStart)
    {
        href = WebUtility.HtmlDecode(href).Trim();
        if (!LinkAddresses || !IsSearchableLink(href)) return;
        // A link whose text already shows the address adds nothing.
        var shown = sb.ToString(linkStart, sb.Length - linkStart);
        int scheme = href.IndexOf(':');
        string bare = href[(scheme + 1)..].TrimStart('/').TrimEnd('/');
        if (shown.Contains(bare, StringComparison.OrdinalIgnoreCase)) return;
        sb.Append(" <").Append(href).Append('>');
    }

    /// <summary>
    /// True for a link worth indexing: an absolute http(s), ftp or mailto address of at most
    /// 200 characters. Longer ones are tracking redirects whose opaque tokens only bloat the
    /// index; anchors, scripts, cid: images and relative paths name nothing to search for.
    /// </summary>
    public static bool IsSearchableLink(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || url.Length > 200) return false;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return false;
        return uri.Scheme is "http" or "https" or "ftp" or "mailto" && uri.OriginalString.Length > uri.Scheme.Length + 3;
    }

    /// <summary>
    /// Decodes HTML bytes. A byte order mark wins, then the charset the document declares in a
    /// meta tag, then <paramref name="encoding"/> (what the message says), then UTF-8 when the
    /// bytes are valid UTF-8, else windows-1252.
    /// </summary>
    public static string Decode(byte[] bytes, Encoding? encoding)
    {
        if (bytes.Length == 0) return "";
        if (BomEncoding(bytes) is null && (DeclaredCharset(bytes) ?? encoding) is { } given) return given.GetString(bytes);
        return DecodeUnlabelled(bytes);
    }

    /// <summary>Text whose encoding nothing states: a byte order mark wins, then UTF-8 when the
    /// bytes are valid UTF-8, else windows-1252.</summary>
    internal static string DecodeUnlabelled(byte[] bytes)
    {
        if (BomEncoding(bytes) is { } bom)
            return bom.GetString(bytes, bom.Preamble.Length, bytes.Length - bom.Preamble.Length);
        try { return Strict.GetString(bytes); }
        catch (DecoderFallbackException) { return EncodingSetup.Windows1252.GetString(bytes); }
    }

    private static readonly Encoding Strict = new UTF8Encoding(false, throwOnInvalidBytes: true);

    private static readonly Regex MetaCharset = new(
        @"<meta\b[^>]*?charset\s*=\s*[""']?\s*(?<cs>[A-Za-z0-9_:.\-]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static Encoding? DeclaredCharset(byte[] bytes)
    {
        // The declaration has to sit near the top; Latin-1 reads any bytes as ASCII-compatible.
        var head = Encoding.Latin1.GetString(bytes, 0, Math.Min(bytes.Length, 4096));
        var m = MetaCharset.Match(head);
        if (!m.Success) return null;
        try
        {
            var enc = Encoding.GetEncoding(m.Groups["cs"].Value);
            // Bytes that could be read as ASCII here are not UTF-16, whatever the tag claims.
            return enc is UnicodeEncoding or UTF32Encoding ? Encoding.UTF8 : enc;
        }
        catch (ArgumentException) { return null; }
    }

    private static Encoding? BomEncoding(byte[] b)
    {
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8;
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode;
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode;
        return null;
    }

    private static bool IsTagStart(char c) => char.IsAsciiLetter(c) || c is '/' or '!' or '?';

    /// <summary>The index of the '>' closing the tag that starts at <paramref name="start"/>,
    /// skipping quoted attribute values; the last index when the tag never closes.</summary>
    private static int TagEnd(string html, int start)
    {
        char quote = '\0', last = '\0';
        for (int i = start + 1; i < html.Length; i++)
        {
            char c = html[i];
            if (quote != '\0')
            {
                if (c == quote) quote = '\0';
                continue;
            }
            if (c == '>') return i;
            // Only a quote right after "=" opens a value; a stray one in a tag name does not.
            if (c is '"' or '\'' && last == '=') quote = c;
            if (!char.IsWhiteSpace(c)) last = c;
        }
        return html.Length - 1;
    }

    private static string TagName(ReadOnlySpan<char> tag)
    {
        int n = 0;
        while (n < tag.Length && (char.IsAsciiLetterOrDigit(tag[n]) || tag[n] is ':' or '-')) n++;
        return tag[..n].ToString();
    }

    private static readonly Regex Href = new(@"\shref\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s>]+))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
