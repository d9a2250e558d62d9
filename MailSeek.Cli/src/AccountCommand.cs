/*
 * Manages IMAP mail accounts from the command line: listing them, adding one, testing its login,
 * choosing which of its folders are read, and removing it. Each subcommand loads AppSettings,
 * finds the account by its Key, User or DisplayName, and reads the password from MailCredentials
 * under the account's Key. Add tests the connection before it stores anything. A StoreSetting
 * whose Path equals the Key ties the account to the index, so Add and Remove edit both lists
 * together. Exit codes: 0 on success, 1 for usage errors or an unknown account, 3 when no password
 * is stored or the server cannot be reached.
 */
using MailSeek.Core.Settings;
using MailSeek.Core.Sources.Imap;
using MailSeek.Core.Stores;
using MailSeek.Core.Indexing;

namespace MailSeek.Cli;

/// <summary>
/// mseek account ... : mail reached over IMAP.
/// The password goes to the data folder protected by Windows for the user's own
/// account; it is never written to the settings file.
/// </summary>
public static class AccountCommand
{
    /// <summary>
    /// The first argument picks the subcommand, compared case-insensitively, and defaults to list
    /// when none is given. The rest of args supplies the address for test, folders and remove;
    /// anything unrecognised prints the usage text and returns 1.
    /// </summary>
    public static int Run(string[] args, Dictionary<string, string> opts) => (args.Length > 0 ? args[0].ToLowerInvariant() : "list") switch
    {
        "list" => List(),
        "add" => Add(opts),
        "test" or "check" => Test(args.Skip(1).FirstOrDefault()),
        "folders" => Folders(args.Skip(1).FirstOrDefault(), opts),
        "remove" or "delete" => Remove(args.Skip(1).FirstOrDefault(), opts),
        _ => Usage()
    };

    static int Usage()
    {
        Console.WriteLine("""
            mseek account - mail accounts read over IMAP

              mseek account list
              mseek account add --host imap.example.com --user me@example.com [--port 993]
                                [--security tls|starttls|none] [--name "Work"] [--folders "INBOX;Work"]
                                [--password-stdin]
              mseek account test <address>
              mseek account folders <address> [--set "INBOX;Work"] [--all]
              mseek account remove <address> [--keep-messages]

            --folders keeps a big account to the part worth searching: only those folders and whatever is inside them
            are read. Leave it out to read everything. "mseek account folders <address>" lists what the server has.

            The password is asked for at the prompt unless --password-stdin is given, and is kept in the data folder
            protected by Windows for your account. It is never written to the settings file.
            """);
        // Returns 1 so that any path falling back to the usage text ends with a failing exit code.
        return 1;
    }

    static int List()
    {
        var settings = AppSettings.Load();
        if (settings.Accounts.Count == 0)
        {
            Console.WriteLine("No mail accounts. Add one with:  mseek account add --host imap.example.com --user you@example.com");
            return 0;
        }
        foreach (var account in settings.Accounts)
        {
            // An account whose store entry is missing gets no tag; only a store present with
            // Enabled false prints "[not searched]".
            var store = settings.Stores.FirstOrDefault(s => string.Equals(s.Path, account.Key, StringComparison.OrdinalIgnoreCase));
            // Only whether a password exists is checked here, so listing never prints or decrypts
            // it for display.
            var hasPassword = MailCredentials.Load(account.Key) is not null;
            Console.WriteLine($"{account.DisplayName}");
            Console.WriteLine($"    {account.Key}  ({account.Security}){(store is { Enabled: false } ? "  [not searched]" : "")}");
            if (account.IncludeFolders.Count > 0)
            {
                Console.WriteLine("    only these folders: " + string.Join("; ", account.IncludeFolders));
            }
            if (!hasPassword)
            {
                Console.WriteLine("    no password stored: run  mseek account add  again for this address");
            }
        }
        return 0;
    }

    static int Add(Dictionary<string, string> opts)
    {
        if (!opts.TryGetValue("host", out var host) || string.IsNullOrWhiteSpace(host))
        {
            Console.Error.WriteLine("--host is required");
            return Usage();
        }
        if (!opts.TryGetValue("user", out var user) || string.IsNullOrWhiteSpace(user))
        {
            Console.Error.WriteLine("--user is required");
            return Usage();
        }
        // Security is lower-cased before the check, so "TLS" is accepted. Without --security it is
        // tls.
        var security = opts.TryGetValue("security", out var s) ? s.ToLowerInvariant() : "tls";
        if (security is not ("tls" or "starttls" or "none"))
        {
            Console.Error.WriteLine("--security must be tls, starttls or none");
            return 1;
        }
        // An absent or unparsable --port falls back by security: tls gives 993, while starttls or
        // none gives 143. For example, "--security starttls --port abc" connects on 143.
        var port = opts.TryGetValue("port", out var p) && int.TryParse(p, out var n)
            ? n
            : security == "tls" ? 993 : 143;

        var account = new MailAccountSetting
        {
            Host = host.Trim(),
            Port = port,
            User = user.Trim(),
            Security = security,
            DisplayName = opts.TryGetValue("name", out var name) ? name : "",
            IncludeFolders = SplitFolders(opts.TryGetValue("folders", out var f) ? f : null)
        }.Complete();

        // The password is read after the options are checked, so a bad --host or --security never
        // prompts for it.
        var password = ReadPassword(opts.ContainsKey("password-stdin"));
        if (string.IsNullOrEmpty(password))
        {
            Console.Error.WriteLine("No password given.");
            return 1;
        }

        Console.WriteLine($"Connecting to {account.Host}:{account.Port} as {account.User}...");
        // Nothing has been saved yet. A failed login returns 3 and leaves both the credentials and
        // the settings file untouched.
        var (folders, messages, error) = ImapSource.Test(account, password);
        if (error is not null)
        {
            Console.Error.WriteLine("The account could not be reached: " + error);
            return 3;
        }
        Console.WriteLine($"    {folders:N0} folders, {messages:N0} messages");

        // The settings are loaded again here instead of reusing a copy. Removing any account with
        // the same Key before adding makes a repeated add replace the entry, which is also how a
        // missing password is put back.
        MailCredentials.Save(account.Key, password);
        var settingsNow = AppSettings.Load();
        settingsNow.Accounts.RemoveAll(a => string.Equals(a.Key, account.Key, StringComparison.OrdinalIgnoreCase));
        settingsNow.Accounts.Add(account);
        // A store entry that already exists is kept as it is, so re-adding an account does not
        // turn searching back on if it was switched off.
        if (!settingsNow.Stores.Any(s => string.Equals(s.Path, account.Key, StringComparison.OrdinalIgnoreCase)))
        {
            settingsNow.Stores.Add(new StoreSetting
            {
                Path = account.Key,
                Kind = "imap",
                Enabled = true,
                Manual = true
            });
        }
        settingsNow.Save();

        Console.WriteLine($"Added {account.DisplayName}. It is indexed at the next sync; run  mseek sync  to start now.");
        return 0;
    }

    static int Test(string? address)
    {
        var settings = AppSettings.Load();
        var account = Find(settings, address);
        if (account is null)
        {
            Console.Error.WriteLine("No such account. Run  mseek account list  to see them.");
            return 1;
        }
        var password = MailCredentials.Load(account.Key);
        if (password is null)
        {
            Console.Error.WriteLine("No password is stored for this account.");
            return 3;
        }
        var (folders, messages, error) = ImapSource.Test(account, password);
        if (error is not null)
        {
            Console.Error.WriteLine("Failed: " + error);
            return 3;
        }
        Console.WriteLine($"{account.DisplayName}: {folders:N0} folders, {messages:N0} messages");
        return 0;
    }

    static int Remove(string? address, Dictionary<string, string> opts)
    {
        var settings = AppSettings.Load();
        var account = Find(settings, address);
        if (account is null)
        {
            Console.Error.WriteLine("No such account. Run  mseek account list  to see them.");
            return 1;
        }
        // The store key is taken from the account before the account is dropped from the settings,
        // because the index deletion further down needs it.
        var key = StoreKey.For(account.Key);
        settings.Accounts.RemoveAll(a => string.Equals(a.Key, account.Key, StringComparison.OrdinalIgnoreCase));
        settings.Stores.RemoveAll(s => string.Equals(s.Path, account.Key, StringComparison.OrdinalIgnoreCase));
        // Settings, credentials and read position are all removed before the index is touched. A
        // failure there still leaves the account fully removed.
        settings.Save();
        MailCredentials.Delete(account.Key);
        // the read position goes with it
        new ImapSource(account, _ => null).ForgetState();

        if (!opts.ContainsKey("keep-messages"))
        {
            try
            {
                // The index path is read from the settings object loaded at the start of Remove.
                using var index = new SearchIndex(settings.EffectiveIndexPath);
                index.DeleteStore(key);
                index.Commit();
                Console.WriteLine("Removed the account and its messages from the index.");
            }
            catch (Exception ex)
            {
                // the desktop app can have the index open while this runs; the account and
                // its password are already gone, which is the part that matters
                Console.WriteLine("Removed the account. Its messages are still in the index because it is open elsewhere (" + ex.Message + ").");
                Console.WriteLine("Close AllMailFound and run this again to remove them.");
            }
        }
        else
        {
            Console.WriteLine("Removed the account; its messages stay in the index.");
        }
        return 0;
    }

    static int Folders(string? address, Dictionary<string, string> opts)
    {
        var settings = AppSettings.Load();
        var account = Find(settings, address);
        if (account is null)
        {
            Console.Error.WriteLine("No such account. Run  mseek account list  to see them.");
            return 1;
        }
        var password = MailCredentials.Load(account.Key);
        if (password is null)
        {
            Console.Error.WriteLine("No password is stored for this account.");
            return 3;
        }

        // --set / --all change the account; without either the folders are listed so the
        // names to type into --set are on hand
        if (opts.ContainsKey("all") || opts.TryGetValue("set", out var set))
        {
            // Find returns the element held in settings.Accounts, so changing it and saving
            // settings persists the new folder list. When both --all and --set are given, --all
            // wins and the list is emptied. For example, --set "INBOX; ;Work" stores INBOX and
            // Work.
            account.IncludeFolders = opts.ContainsKey("all") ? [] : SplitFolders(opts["set"]);
            settings.Save();
            Console.WriteLine(account.IncludeFolders.Count == 0
                ? "Reading every folder of this account from now on."
                : "Reading only: " + string.Join("; ", account.IncludeFolders));
            Console.WriteLine("Run  mseek sync  to bring the index in line; messages in folders no longer read are removed then.");
            return 0;
        }

        // The server is queried only when neither --set nor --all is given. The stored password is
        // still required before either change is made.
        var (listed, error) = ImapSource.ListFolders(account, password);
        if (error is not null)
        {
            Console.Error.WriteLine("Failed: " + error);
            return 3;
        }
        foreach (var (name, messages) in listed)
        {
            // Each row shows a "read " marker when the account's rules include that folder, then
            // the message count right-aligned in 9 characters with group separators, then the
            // folder name.
            Console.WriteLine($"{(account.Reads(name) ? "read " : "     ")} {messages,9:N0}  {name}");
        }
        Console.WriteLine();
        Console.WriteLine(
            account.IncludeFolders.Count == 0
                ? "Every folder is read. Narrow it with:  mseek account folders <address> --set \"INBOX\""
                : "Only these are read: " + string.Join("; ", account.IncludeFolders) + ". Widen it again with --all.");
        return 0;
    }

    /// <summary>
    /// Splits on ';' or '|', trims each name and drops empty ones. For example, "INBOX; |Work|"
    /// gives [INBOX, Work], and null or an empty string gives an empty list, which means every
    /// folder.
    /// </summary>
    static List<string> SplitFolders(string? text)
        => (text ?? "").Split([';', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    static MailAccountSetting? Find(AppSettings settings, string? address)
    {
        // With no address given, the sole account is used when exactly one exists. Otherwise the
        // result is null, which callers report as "No such account".
        if (string.IsNullOrWhiteSpace(address))
        {
            return settings.Accounts.Count == 1 ? settings.Accounts[0] : null;
        }
        // The address may be the Key, the user name or the display name, compared
        // case-insensitively; the first account matching any of them wins.
        return settings.Accounts.FirstOrDefault(a =>
            string.Equals(a.Key, address, StringComparison.OrdinalIgnoreCase)
            || string.Equals(a.User, address, StringComparison.OrdinalIgnoreCase)
            || string.Equals(a.DisplayName, address, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The password is typed out of sight.
    /// </summary>
    static string ReadPassword(bool fromStdin)
    {
        if (fromStdin)
        {
            // All of standard input is read, and only CR and LF are trimmed from the ends, so
            // spaces that are part of the password survive.
            return (Console.In.ReadToEnd() ?? "").Trim('\r', '\n');
        }
        Console.Write("Password (an app password, if your provider issues them): ");
        var text = new System.Text.StringBuilder();
        try
        {
            while (true)
            {
                // intercept: true keeps the typed characters off the screen. Enter ends input,
                // Backspace drops the last character when there is one, and other control keys are
                // ignored.
                var key = Console.ReadKey(intercept: true);
                if (key.Key == ConsoleKey.Enter)
                {
                    break;
                }
                if (key.Key == ConsoleKey.Backspace)
                {
                    if (text.Length > 0)
                    {
                        text.Length--;
                    }
                    continue;
                }
                if (!char.IsControl(key.KeyChar))
                {
                    text.Append(key.KeyChar);
                }
            }
        }
        catch (InvalidOperationException)
        {
            // no console attached: fall back to a plain line
            return (Console.ReadLine() ?? "").Trim();
        }
        // Enter was intercepted and not echoed, so this moves the cursor past the prompt line.
        Console.WriteLine();
        return text.ToString();
    }
}
