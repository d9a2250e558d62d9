namespace MailSeek.Core.Search;

using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// Parses human date expressions for the dates pickers and chips — "yesterday", "last week",
/// "30d", "3m", "2024-01", "march 2025", "2025..2026".
/// </summary>
public static class DateParsing
{
    private static readonly string[] DayFormats =
    {
        "yyyy-M-d", "yyyy/M/d", "yyyy.M.d",
        "M/d/yyyy", "M-d-yyyy", "d.M.yyyy",
        "M/d/yy",
        "yyyyMMdd",
        "MMM d yyyy", "MMM d, yyyy", "d MMM yyyy",
        "MMMM d yyyy", "MMMM d, yyyy", "d MMMM yyyy",
    };

    private static readonly string[] MonthFormats =
    {
        "yyyy-M", "yyyy/M", "M/yyyy",
        "MMM yyyy", "MMMM yyyy", "MMM-yyyy", "MMM. yyyy",
    };

    private static readonly string[] YearFormats =
    {
        "yyyy",
    };

    private static readonly Regex Relative = new(
        @"^(?:last|past)?\s*(\d+)\s*(d|day|days|w|wk|week|weeks|m|mo|month|months|y|yr|year|years|h|hour|hours)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Try to parse a date range string into [start, end) locally.</summary>
    /// <param name="text">User-entered date expression.</param>
    /// <param name="now">Reference "now", injected for deterministic tests.</param>
    /// <param name="start">Range start (inclusive).</param>
    /// <param name="end">Range end (exclusive).</param>
    public static bool TryParseRange(string text, DateTime now, out DateTime start, out DateTime end)
    {
        start = end = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Lowercasing first is what lets the fixed phrases and the regex match case-insensitively.
        text = text.Trim().ToLowerInvariant();

        // Explicit range: "a..b" (or "a to b").
        int sep = text.IndexOf("..", StringComparison.Ordinal);
        if (sep < 0)
        {
            sep = text.IndexOf(" to ", StringComparison.Ordinal);
        }

        // A separator at index 0 (like "..2025") is not treated as a range, and the whole text
        // then falls through to the single-value parsers.
        if (sep > 0)
        {
            string left = text[..sep].Trim();
            // The separator width is 2 for ".." and 4 for " to ", chosen by the first character
            // found.
            string right = text[(sep + (text[sep] == '.' ? 2 : 4))..].Trim();
            // Each side may itself be any expression, so "2025..2026" spans from 1 Jan 2025 to 1
            // Jan 2027, the end of the right year.
            if (TryParseRange(left, now, out DateTime s, out _) && TryParseRange(right, now, out _, out DateTime e))
            {
                start = s;
                end = e;
                // A reversed or empty range, such as "2026..2025", is rejected with the out values
                // still set.
                return end > start;
            }

            return false;
        }

        DateTime today = now.Date;

        // The "this"/"last" phrases are rolling windows ending tomorrow, not calendar periods:
        // "last month" on 15 March means 13 Feb to 16 March.
        switch (text)
        {
            case "today":
                start = today;
                end = today.AddDays(1);
                return true;
            case "yesterday":
                start = today.AddDays(-1);
                end = today;
                return true;
            case "7days":
            case "this week":
            case "last week":
            case "week":
            case "thisweek":
            case "lastweek":
            case "7d":
                start = today.AddDays(-7);
                end = today.AddDays(1);
                return true;
            case "month":
            case "thismonth":
            case "lastmonth":
            case "this month":
            case "last month":
            case "30d":
            case "30days":
                start = today.AddDays(-30);
                end = today.AddDays(1);
                return true;
            case "90d":
            case "quarter":
                start = today.AddDays(-90);
                end = today.AddDays(1);
                return true;
            case "this year":
            case "last year":
            case "year":
            case "365d":
            case "thisyear":
            case "lastyear":
                start = today.AddDays(-365);
                end = today.AddDays(1);
                return true;
        }

        Match rel = Relative.Match(text);
        if (rel.Success)
        {
            // The regex does not bound the count, so one too large for an int, or for a date,
            // is no date.
            if (!int.TryParse(rel.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int n)) return false;
            string unit = rel.Groups[2].Value;
            // Every relative window runs through the end of today; only hours start from the exact
            // "now" rather than midnight.
            end = today.AddDays(1);
            // The unit is picked by its first letter, so "mo", "month" and "m" all mean months;
            // "3m" on 31 May starts on 28 Feb, since AddMonths clamps the day.
            try
            {
                start = unit[0] switch
                {
                    'd' => today.AddDays(-n),
                    'w' => today.AddDays(-7.0 * n),
                    'm' => today.AddMonths(-n),
                    'y' => today.AddYears(-n),
                    'h' => now.AddHours(-n),
                    _ => today.AddDays(-n),
                };
            }
            catch (ArgumentOutOfRangeException) { return false; }
            return true;
        }

        CultureInfo inv = CultureInfo.InvariantCulture;

        // Invariant formats are tried first, so "3/4/2025" is 4 March under M/d/yyyy before the
        // local culture is consulted.
        if (DateTime.TryParseExact(
                text,
                DayFormats,
                inv,
                DateTimeStyles.AllowWhiteSpaces,
                out DateTime d))
        {
            start = d.Date;
            end = start.AddDays(1);
            return true;
        }

        if (DateTime.TryParseExact(
                text,
                MonthFormats,
                inv,
                DateTimeStyles.AllowWhiteSpaces,
                out DateTime m))
        {
            start = new DateTime(m.Year, m.Month, 1);
            end = start.AddMonths(1);
            return true;
        }

        if (DateTime.TryParseExact(
                text,
                YearFormats,
                inv,
                DateTimeStyles.AllowWhiteSpaces,
                out DateTime y) && y.Year is >= 1970 and <= 2100)
        {
            start = new DateTime(y.Year, 1, 1);
            end = start.AddYears(1);
            return true;
        }

        // Last resort: the current culture's own formats (e.g. "d/M/yyyy" for
        // en-GB), so a date typed the way the user writes it is still accepted.
        if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime local))
        {
            start = local.Date;
            end = start.AddDays(1);
            return true;
        }

        return false;
    }

    /// <summary>Try to parse a single date string as a point or range endpoint.</summary>
    /// <param name="text">User-entered date expression.</param>
    /// <param name="now">Reference "now", injected for deterministic tests.</param>
    /// <param name="endOfPeriod">True to get the exclusive end of the period; false to get the start.</param>
    /// <param name="value">The computed date boundary.</param>
    public static bool TryParsePoint(string text, DateTime now, bool endOfPeriod, out DateTime value)
    {
        // A range expression yields one of its ends: "2025..2026" with endOfPeriod gives 1 Jan
        // 2027.
        if (TryParseRange(text, now, out DateTime s, out DateTime e))
        {
            value = endOfPeriod ? e : s;
            return true;
        }

        value = default;
        return false;
    }
}
