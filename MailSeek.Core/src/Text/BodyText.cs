namespace MailSeek.Core.Text;

/// <summary>Choose plain or HTML-derived body text, with a substance comparison when both are present.</summary>
public static class BodyText
{
    /// <summary>Prefer the plain text unless it is empty, or short while the HTML text is
    /// substantially longer.</summary>
    public static string Choose(string? plain, Func<string>? htmlText)
    {
        // A null plain body is treated as empty, so a missing plain part never wins over HTML.
        plain ??= "";
        if (htmlText is null)
        {
            return plain;
        }

        var trimmedPlain = plain.Trim();
        if (trimmedPlain.Length == 0)
        {
            // The HTML delegate is called at most once and only when the plain text cannot be used
            // on its own.
            return htmlText();
        }

        if (trimmedPlain.Length >= 400)
        {
            return plain;
        }

        var html = htmlText();
        // Example: 100 trimmed plain characters lose only to HTML longer than 400 trimmed
        // characters.
        return html.Trim().Length > trimmedPlain.Length * 2 + 200 ? html : plain;
    }
}
