using System.Globalization;
using MailSeek.Core.Api;
using MailSeek.Core.Diagnostics;
using MailSeek.Core.Indexing;
using MailSeek.Core.Settings;
using MailSeek.Core.Sync;

namespace MailSeek.Cli;

/// <summary>
/// <c>mseek &lt;command&gt; [args] [--name value | --flag]</c>: positional words go to the command,
/// options into a dictionary; a bare flag has the value "".
/// </summary>
public static class Program
{
    public static int Main(string[] argv)
    {
        var (words, opts) = Parse(argv);
        if (words.Count == 0) return Usage();
        var rest = words.Skip(1).ToArray();
        switch (words[0].ToLowerInvariant())
        {
            case "account": return AccountCommand.Run(rest, opts);
            case "sync": return Sync();
            case "mcp": return Mcp(opts);
            case "license": return LicenseCommand.Run(rest, opts);
            // The diagnostic commands need their <file>; without it (or with an unreadable --nid)
            // they fall to the usage.
            case "props" when rest.Length > 0: return PropsCommand.Run(rest[0], Count(opts, 5));
            case "bench" when rest.Length > 0: return BenchCommand.Run(rest[0], Count(opts, 200));
            case "bodytest" when rest.Length > 0 && Nid(opts) is { } nid:
                return BodyTestCommand.Run(rest[0], Count(opts, 5), nid);
            default:
                return Usage();
        }
    }

    /// <summary>Splits the command line into positional words and options. An option takes the
    /// next word as its value unless that word is itself an option.</summary>
    public static (List<string> Words, Dictionary<string, string> Options) Parse(IReadOnlyList<string> argv)
    {
        var words = new List<string>();
        var opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < argv.Count; i++)
        {
            var arg = argv[i];
            if (arg.Length > 2 && arg.StartsWith("--", StringComparison.Ordinal))
            {
                var hasValue = i + 1 < argv.Count && !argv[i + 1].StartsWith("--", StringComparison.Ordinal);
                opts[arg[2..]] = hasValue ? argv[++i] : "";
            }
            else
            {
                words.Add(arg);
            }
        }
        return (words, opts);
    }

    static int Count(Dictionary<string, string> opts, int fallback)
        => opts.TryGetValue("count", out var c) && int.TryParse(c, out var n) ? n : fallback;

    /// <summary>--nid in decimal or in 0x hex, as the commands print nids; 0 (no nid) when it is not
    /// given, null when it cannot be read.</summary>
    static uint? Nid(Dictionary<string, string> opts)
    {
        if (!opts.TryGetValue("nid", out var s)) return 0;
        var hex = s.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        return uint.TryParse(hex ? s[2..] : s, hex ? NumberStyles.AllowHexSpecifier : NumberStyles.None,
            CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    /// <summary>One pass over every enabled store, waited for. It is a sweep: a store crawled a
    /// moment ago is still read again when it changed.</summary>
    static int Sync()
    {
        var settings = AppSettings.Load();
        using var index = new SearchIndex(settings.EffectiveIndexPath, settings.EncryptIndex);
        using var coordinator = new IndexCoordinator(index, settings, SyncState.Load());
        IndexCoordinator.RescanCooldown = TimeSpan.Zero;
        IndexCoordinator.OpenFileRescanInterval = TimeSpan.Zero;
        coordinator.SyncAsync(force: false, CancellationToken.None).GetAwaiter().GetResult();
        foreach (var store in coordinator.Stores)
            Console.WriteLine($"{store.DisplayName}: {store.State}, {store.DocCount:N0} messages"
                + (string.IsNullOrEmpty(store.Detail) ? "" : " - " + store.Detail));
        return 0;
    }

    /// <summary>The MCP server on stdin and stdout, until the client closes stdin. Nothing but the
    /// protocol goes to stdout: what the server has to say goes to the log file. It serves only
    /// while the trial or a licence allows searching; else it says why on stderr and exits 3.</summary>
    static int Mcp(Dictionary<string, string> opts)
    {
        var settings = AppSettings.Load();
        var status = LicenseCommand.Manager(settings, opts).Status;
        if (!status.CanSearch)
        {
            Console.Error.WriteLine($"{status.State}: {status.Summary}");
            return 3;
        }
        using var index = new SearchIndex(settings.EffectiveIndexPath, settings.EncryptIndex);
        using var coordinator = new IndexCoordinator(index, settings, SyncState.Load());
        new McpServer(new MailService(index, coordinator), Console.In, Console.Out, Log.Info).RunAsync().GetAwaiter().GetResult();
        return 0;
    }

    static int Usage()
    {
        Console.WriteLine("""
            mseek - search index of your mail

              mseek account ...                      mail accounts read over IMAP (mseek account for help)
              mseek sync                             index every enabled store now
              mseek mcp                              serve the index to AI assistants over stdin/stdout
              mseek license ...                      trial and licence (mseek license help)
              mseek props <file> [--count N]         dump message properties of an Outlook data file
              mseek bench <file> [--count N]         time reading messages of an Outlook data file
              mseek bodytest <file> [--count N] [--nid N]   show how message bodies are read
            """);
        return 1;
    }
}
