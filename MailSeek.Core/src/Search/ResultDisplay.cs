namespace MailSeek.Core.Search;

using System.Globalization;

/// <summary>
/// Derivation of the fields a Gmail/Superhuman-style message list row shows, kept out of
/// the view layer so they are unit-testable from the terminal instead of needing a GUI
/// harness: sender initials, a relative/short date, and sent-by-me detection (a folder-path
/// signal first, sender matching as a fallback).
/// </summary>
public static class ResultDisplay
{
    private static readonly string[] SentFolderWords = { "sent", "drafts", "outbox" };

    /// <summary>
    /// Initials for an avatar, preferring first and last name: a two-word display name
    /// gives the first letters of both words, an email address with dots or dashes
    /// similarly, and anything with fewer than two word starts falls back to one
    /// character. "ME" for sent-by-me rows, "?" for an empty name.
    /// </summary>
    /// <param name="display">Display name or email address.</param>
    /// <param name="sentByUser">True to return "ME" instead of deriving initials.</param>
    public static string Initials(string? display, bool sentByUser = false)
    {
        if (sentByUser)
        {
            return "ME";
        }

        if (string.IsNullOrWhiteSpace(display))
        {
            return "?";
        }

        string[] words = display.Split(
            new[] { ' ', '\t', '@', '.', '-', '_', ',', ';', '"', '\'', '<', '>', '(', ')', '/', '\\' },
            StringSplitOptions.RemoveEmptyEntries);

        var letters = new List<char>(2);
        foreach (string word in words)
        {
            for (int i = 0; i < word.Length; i++)
            {
                char c = word[i];
                // Each word contributes its first letter or digit; a word made only of symbols
                // adds nothing.
                if (char.IsLetterOrDigit(c))
                {
                    letters.Add(char.ToUpperInvariant(c));
                    break;
                }
            }

            if (letters.Count == 2)
            {
                break;
            }
        }

        // A name whose words are all punctuation still returns "?", even though it is not empty.
        return letters.Count == 0 ? "?" : new string(letters.ToArray());
    }

    /// <summary>
    /// A short date for a list row — time-of-day for today, weekday and time for the last
    /// ~7 days, day/month within the current year, full date afterwards.
    /// </summary>
    /// <param name="date">The message date, or null when unknown.</param>
    /// <param name="now">Reference "now", injected for deterministic tests.</param>
    /// <param name="culture">Culture for day/month names; null uses the invariant culture.</param>
    public static string ShortDate(DateTime? date, DateTime now, CultureInfo? culture = null)
    {
        if (date is not { } when)
        {
            return "";
        }

        culture ??= CultureInfo.InvariantCulture;
        DateTime today = now.Date;
        if (when.Date == today)
        {
            return when.ToString("HH:mm", culture);
        }

        // This spans the six days before today; exactly seven days ago falls through to the
        // day-month form.
        if (when.Date > today.AddDays(-7) && when.Date < today)
        {
            return when.ToString("ddd HH:mm", culture);
        }

        // The year comparison uses the date itself, so a future date this year also shows as
        // day-month.
        if (when.Year == now.Year)
        {
            return when.ToString("d MMM", culture);
        }

        return when.ToString("d MMM yyyy", culture);
    }

    /// <summary>
    /// Tells sent-by-me from received: the owning folder path's path segments first ("Sent
    /// Items" is an unambiguous signal), then a case-insensitive match of the sender against
    /// the configured own addresses. Unknown everything → false (not me).
    /// </summary>
    /// <param name="folderPath">The message's folder path, or null.</param>
    /// <param name="fromAddress">The sender's email address, or null.</param>
    /// <param name="ownAddresses">The user's configured email/login — usually <c>Mailboxes.OwnAddresses</c>.</param>
    public static bool IsSentByUser(string? folderPath, string? fromAddress, IReadOnlyCollection<string> ownAddresses)
    {
        if (!string.IsNullOrEmpty(folderPath))
        {
            // Split on separators and brackets so paths like "Sent Items" or "[Gmail]/Sent Mail"
            // yield the bare word "sent".
            foreach (string part in folderPath.Split(new[] { '\\', '/', ' ', '-', '_', '.', '(', ')', '[', ']' }, StringSplitOptions.RemoveEmptyEntries))
            {
                foreach (string word in SentFolderWords)
                {
                    if (string.Equals(part, word, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
        }

        if (!string.IsNullOrEmpty(fromAddress))
        {
            foreach (string own in ownAddresses)
            {
                // Null entries in the own-address list are tolerated; both sides are trimmed
                // before the case-insensitive compare.
                if (string.Equals(own?.Trim(), fromAddress.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
