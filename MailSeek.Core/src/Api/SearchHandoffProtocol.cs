using System.Security.Principal;

namespace MailSeek.Core.Api;

/// <summary>Local single-instance handoff for protocol and file-manager entry points.</summary>
public static class SearchHandoffProtocol
{
    public const string PipePrefix = "AllMailFound.Search.";
    public const string SearchCommand = "search";
    public const string QuickCommand = "quick";
    public const int MaxMessageBytes = 4096;
    public const int MaxQueryLength = 1000;

    /// <summary>SID-keyed so accounts on one machine are kept apart from each other.</summary>
    public static string PipeName => PipePrefix +
        (WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName);

    /// <summary>A command-only message intentionally clears/focuses without starting a query.</summary>
    public static bool TryParse(string message, out string command, out string query)
    {
        command = "";
        query = "";
        var tab = message.IndexOf('\t');
        // The command before the first tab is matched case-insensitively; the rest is the query.
        var kind = (tab < 0 ? message : message[..tab]).Trim().ToLowerInvariant();
        if (kind is not (SearchCommand or QuickCommand))
        {
            return false;
        }
        command = kind;
        // No tab gives an empty query: a command-only message.
        query = Clean(tab < 0 ? "" : message[(tab + 1)..]);
        return true;
    }

    /// <summary>The first --search or --quick flag wins; its query is the next argument unless that
    /// is another flag. Returns null when neither flag is present.</summary>
    public static (string Command, string Query)? FromArgs(IReadOnlyList<string> args)
    {
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            var search = arg.Equals("--search", StringComparison.OrdinalIgnoreCase);
            var quick = arg.Equals("--quick", StringComparison.OrdinalIgnoreCase);
            if (!search && !quick)
            {
                continue;
            }
            // A following argument beginning with "--" is treated as another flag, so the query
            // stays empty.
            var query = i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
                ? Clean(args[i + 1]) : "";
            return (search ? SearchCommand : QuickCommand, query);
        }
        return null;
    }

    private static string Clean(string query)
    {
        // Line breaks become spaces so the query stays on one line; longer queries are cut to 1000
        // characters.
        query = query.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return query.Length <= MaxQueryLength ? query : query[..MaxQueryLength];
    }
}
