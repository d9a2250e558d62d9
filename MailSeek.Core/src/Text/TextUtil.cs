using System.Text;

namespace MailSeek.Core.Text;

/// <summary>Small text helpers shared by the readers and mappers.</summary>
public static class TextUtil
{
    /// <summary>Upper-case hex of the bytes (the form Outlook shows entry ids in); "" for none.</summary>
    public static string Hex(byte[]? bytes) => bytes is { Length: > 0 } ? Convert.ToHexString(bytes) : "";

    /// <summary>
    /// Tidies extracted text for indexing and display: line ends become \n, runs of spaces and
    /// tabs (and other blank characters) one space, lines are trimmed, at most one empty line is
    /// kept in a row, and invisible characters (zero-width spaces, soft hyphens, BOMs) go.
    /// </summary>
    public static string NormalizeWhitespace(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(text.Length);
        bool pendingSpace = false;
        int newlines = 0; // line ends seen since the last visible character
        char prev = '\0';
        foreach (char c in text)
        {
            if (c is '\u200B' or '\u200C' or '\u200D' or '\u2060' or '\uFEFF' or '\u00AD') continue;
            // \r\n is one line end, not two.
            if (c == '\n' && prev == '\r') { prev = c; continue; }
            prev = c;
            if (c is '\r' or '\n')
            {
                newlines++;
                continue;
            }
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                pendingSpace = true;
                continue;
            }
            // Blanks at a line's start or end, and at the start of the text, are dropped.
            if (sb.Length > 0)
            {
                if (newlines > 0) sb.Append('\n', Math.Min(newlines, 2));
                else if (pendingSpace) sb.Append(' ');
            }
            newlines = 0;
            pendingSpace = false;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// True for something shaped like an internet address (local@domain, no spaces), as opposed
    /// to an Exchange X.500 address or a display name.
    /// </summary>
    public static bool LooksLikeSmtp(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var s = value.Trim();
        int at = s.IndexOf('@');
        if (at <= 0 || at != s.LastIndexOf('@') || at == s.Length - 1) return false;
        if (s[0] == '/') return false; // "/o=ExchangeLabs/ou=.../cn=..." style addresses
        foreach (char c in s)
            if (char.IsWhiteSpace(c) || char.IsControl(c) || c is '<' or '>' or '"' or ',' or ';')
                return false;
        var domain = s[(at + 1)..];
        return !domain.StartsWith('.') && !domain.EndsWith('.');
    }
}
