/*
 * Dispatches the `mseek license` subcommands on the first positional argument and returns a
 * process exit code: 0 on success, 1 for usage errors or missing required options, and 3 for
 * refusals and failed checks. The vendor path writes a key pair with KeyGen, then Issue signs a
 * licence with that saved private key and verifies the token against LicensePolicy.PublicKey. Each
 * customer command loads AppSettings and gets a LicenseManager from Manager, which applies any
 * --server override before building it. Deactivate builds its manager directly instead. Async
 * manager calls are blocked on synchronously, so each command finishes before it prints.
 */
using System.Net.Http;
using MailSeek.Core.Licensing;
using MailSeek.Core.Settings;
using MailSeek.Licensing;

namespace MailSeek.Cli;

/// <summary>
/// `mseek license` — licence handling. keygen and issue are the vendor tools and
/// need the private key; inspect, status, activate, validate, deactivate and takeover
/// are for customers.
/// </summary>
internal static class LicenseCommand
{
    public static int Run(string[] a, Dictionary<string, string> opts)
    {
        // With no arguments the command is status; the name is lower-cased first, so "Activate"
        // and "activate" both match.
        var command = a.Length > 0 ? a[0].ToLowerInvariant() : "status";
        switch (command)
        {
            case "keygen": return KeyGen(opts);
            case "issue": return Issue(opts);
            // The remaining arguments are joined with no separator, so a token the shell split
            // into "AB" and "CD" arrives as "ABCD". With no token an empty string is passed, which
            // TryParse must reject.
            case "inspect": return Inspect(a.Length > 1 ? string.Join("", a.Skip(1)) : "");
            case "status": return Status(opts);
            case "activate": return Activate(a.Length > 1 ? string.Join("", a.Skip(1)) : "", opts);
            case "validate": return Validate(opts);
            case "deactivate": return Deactivate();
            case "takeover":
            // "move" is an alias that runs exactly the takeover path.
            case "move": return Takeover(a.Length > 1 ? string.Join("", a.Skip(1)) : "", opts);
            default:
                Console.WriteLine("""
                    mseek license keygen [--out FILE]                       create the signing key pair (keep the private key secret)
                    mseek license issue --key FILE --name N --email E [--edition standard|pro] [--seats N]
                                        [--updates-years N | --updates-until yyyy-MM-dd] [--expires yyyy-MM-dd]
                    mseek license inspect TOKEN                             decode a key and verify it with the built-in public key
                    mseek license status [--server URL]                     trial or licence state of this installation
                    mseek license activate TOKEN [--server URL]             store a key for this installation (claims a seat when a server is configured)
                    mseek license validate [--server URL]                   re-confirm the activation with the server now
                    mseek license deactivate                                remove the key from this installation
                    mseek license takeover TOKEN [--server URL]             "use this PC instead": sign the other PCs out and activate here (once a day)
                    """);
                // Unknown commands print the usage text and return 1, the same code Issue uses for
                // missing options.
                return 1;
        }
    }

    // --- keygen / issue ---

    static int KeyGen(Dictionary<string, string> opts)
    {
        var outPath = opts.GetValueOrDefault("out") ?? Path.Combine("keys", "mailseek-license-private.key");
        // An existing key file is kept unless --force is present; only the option's presence is
        // tested, not its value.
        if (File.Exists(outPath) && !opts.ContainsKey("force"))
        {
            Console.WriteLine($"{outPath} already exists; pass --force to overwrite it (existing keys would stop verifying if the public key changes).");
            return 3;
        }
        using var signer = LicenseSigner.Generate();
        // Resolving the full path first means a bare file name still yields a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
        // Only the private key is written to disk; the public key is printed so it can be built
        // into LicensePolicy.PublicKey.
        File.WriteAllText(outPath, signer.ExportPrivateKey());
        Console.WriteLine($"Private key written to {outPath}");
        Console.WriteLine("Public key (compile into LicensePolicy.PublicKey):");
        Console.WriteLine(signer.ExportPublicKey());
        return 0;
    }

    static int Issue(Dictionary<string, string> opts)
    {
        // Required options are checked in the order key, name, email, and the first failure
        // returns 1. The email test only requires an '@'.
        if (!opts.TryGetValue("key", out var keyFile) || !File.Exists(keyFile)) { Console.WriteLine("--key FILE (the private key) is required"); return 1; }
        if (!opts.TryGetValue("name", out var name) || string.IsNullOrWhiteSpace(name)) { Console.WriteLine("--name is required"); return 1; }
        if (!opts.TryGetValue("email", out var email) || !email.Contains('@')) { Console.WriteLine("--email is required"); return 1; }

        // Any edition other than "pro", in any letter case, gives Standard; this includes a
        // missing --edition.
        var edition = opts.TryGetValue("edition", out var e) && e.Equals("pro", StringComparison.OrdinalIgnoreCase)
            ? LicenseEdition.Pro : LicenseEdition.Standard;
        // Seats must parse as a byte (0 to 255). A missing or unparsable value, such as "300",
        // falls back to 2 seats.
        var seats = opts.TryGetValue("seats", out var s) && byte.TryParse(s, out var n) ? n : (byte)2;

        var issued = DateOnly.FromDateTime(DateTime.UtcNow);
        // --updates-until takes precedence over --updates-years. "--updates-years 3" gives the
        // issue date plus three years. A value of 0, a negative value, text that does not parse,
        // or neither option all fall back to LicenseDefaults.LifetimeUpdatesUntil.
        DateOnly updatesUntil = opts.TryGetValue("updates-until", out var until) && DateOnly.TryParse(until, out var u)
            ? u
            : opts.TryGetValue("updates-years", out var years) && int.TryParse(years, out var y) && y > 0
                ? issued.AddYears(y)
                : LicenseDefaults.LifetimeUpdatesUntil;
        // An --expires value that does not parse is treated the same as no expiry.
        DateOnly? expires = opts.TryGetValue("expires", out var ex) && DateOnly.TryParse(ex, out var x) ? x : null;

        // The whole file text is handed to LicenseSigner.Load, the same text KeyGen writes with
        // ExportPrivateKey.
        using var signer = LicenseSigner.Load(File.ReadAllText(keyFile));
        var license = new License(
            LicenseCodec.NewId(), name.Trim(), email.Trim(), edition, seats,
            issued, updatesUntil, expires);
        var token = signer.Issue(license);

        Console.WriteLine($"Licence {license.Id}: {license.Name} <{license.Email}>, {license.EditionName}, " +
                          $"{license.Seats} seat(s), updates until {license.UpdatesUntil:yyyy-MM-dd}" +
                          (expires.HasValue ? $", expires {expires:yyyy-MM-dd}" : ""));
        Console.WriteLine();
        Console.WriteLine(token);

        // Self-check: the token must verify with the public key this build ships with.
        using var verifier = new LicenseVerifier(LicensePolicy.PublicKey);
        // The issue date is passed for both date arguments, so the self-check judges the new
        // licence as of its own issue day rather than today or this build's date.
        var selfCheck = verifier.Check(token, issued, issued);
        if (!selfCheck.IsValid)
            Console.WriteLine($"\nWARNING: this key does not verify with the public key compiled into this build; the private key does not match LicensePolicy.PublicKey.");

        // The command returns 0 even after printing the mismatch warning.
        return 0;
    }

    // --- inspect ---

    static int Inspect(string token)
    {
        // Rejection happens in two stages: the token format is parsed, then the payload is
        // decoded. Either failure returns 3 before any licence details are printed.
        if (!LicenseCodec.TryParse(token, out var payload, out _))
        {
            Console.WriteLine("Not a AllMailFound licence key.");
            return 3;
        }
        var license = LicenseCodec.Decode(payload);
        if (license is null)
        {
            Console.WriteLine("The key's contents cannot be decoded.");
            return 3;
        }

        Console.WriteLine($"Id:            {license.Id}");
        Console.WriteLine($"Name:          {license.Name}");
        Console.WriteLine($"E-mail:        {license.Email}");
        Console.WriteLine($"Edition:       {license.EditionName}, {license.Seats} seat(s)");
        Console.WriteLine($"Issued:        {license.Issued:yyyy-MM-dd}");
        // Lifetime updates replace the date line entirely, so the lifetime sentinel date is never
        // printed.
        Console.WriteLine(license.HasLifetimeUpdates
            ? "Updates: for life"
            : $"Updates until: {license.UpdatesUntil:yyyy-MM-dd}");
        Console.WriteLine($"Expires:       {(license.Expires is null ? "never" : license.Expires.Value.ToString("yyyy-MM-dd"))}");

        using var verifier = new LicenseVerifier(LicensePolicy.PublicKey);
        // Unlike Issue's self-check, this check uses today's UTC date and this assembly's build
        // date. A key can therefore decode and print fine yet still report a problem for this
        // build.
        var check = verifier.Check(token, DateOnly.FromDateTime(DateTime.UtcNow), LicensePolicy.BuildDate(typeof(LicenseCommand).Assembly));
        Console.WriteLine($"Check:         {(check.IsValid ? "valid for this build" : check.Problem.ToString())}");
        // The exit code follows the check, not the decoding: a readable key that fails the check
        // returns 3.
        return check.IsValid ? 0 : 3;
    }

    // --- customer commands ---

    internal static LicenseManager Manager(AppSettings settings, Dictionary<string, string> opts)
    {
        // --server points a manager at a different licence server for this invocation.
        if (opts.TryGetValue("server", out var url)) settings.LicenseServerUrl = url;
        var clientVersion = typeof(LicenseCommand).Assembly.GetName().Version?.ToString(3);
        // The manager receives both the settings, possibly overridden by --server, and the server
        // URL read from the assembly.
        return new LicenseManager(settings, new LicenseVerifier(LicensePolicy.PublicKey), new TrialStore(),
            LicensePolicy.BuildDate(typeof(LicenseCommand).Assembly),
            serverUrl: LicensePolicy.LicenseServerUrl(typeof(LicenseCommand).Assembly),
            appVersion: clientVersion);
    }

    static int Status(Dictionary<string, string> opts)
    {
        // The same settings instance is passed to Manager and read below, so the Activated and
        // last-confirmed lines show what was loaded for this run.
        var settings = AppSettings.Load();
        var manager = Manager(settings, opts);
        var status = manager.Status;
        Console.WriteLine($"State:      {status.State}");
        Console.WriteLine($"Summary:    {status.Summary}");
        Console.WriteLine($"Can search: {status.CanSearch}");
        // Removing "/portal" from the portal URL prints the server's base address.
        Console.WriteLine($"Server:     {(manager.UsesServer ? manager.PortalUrl.Replace("/portal", "") : "none (offline keys)")}");
        Console.WriteLine($"Activated:  {settings.LicenseActivated}" +
                          (settings.LicenseValidatedUtc.HasValue ? $", last confirmed {settings.LicenseValidatedUtc.Value:yyyy-MM-dd HH:mm} UTC" : ""));
        Console.WriteLine($"Machine id: {MachineId.Current} ({MachineId.FriendlyName})");
        Console.WriteLine($"Build date: {LicensePolicy.BuildDate(typeof(LicenseCommand).Assembly):yyyy-MM-dd}");
        return 0;
    }

    static int Activate(string token, Dictionary<string, string> opts)
    {
        var outcome = Manager(AppSettings.Load(), opts).Activate(token);
        if (outcome.IsValid)
        {
            // The null-forgiving operators assume that a valid outcome always carries its License.
            Console.WriteLine($"Activated: {outcome.License!.Name}, {outcome.License!.EditionName}, updates until {outcome.License!.UpdatesUntil:yyyy-MM-dd}");
            return 0;
        }
        // The message is appended after " - " only when it is non-empty.
        Console.WriteLine($"Rejected: {outcome.Problem}{(outcome.Message.Length > 0 ? " - " + outcome.Message : "")}");
        return 3;
    }

    static int Validate(Dictionary<string, string> opts)
    {
        var manager = Manager(AppSettings.Load(), opts);
        // With no server configured there is nothing to re-confirm, so the command returns 3
        // without contacting anything.
        if (!manager.UsesServer)
        {
            Console.WriteLine("No licence server is configured.");
            return 3;
        }
        // The call blocks until revalidation finishes, so the Status read next reflects its
        // result.
        manager.RevalidateAsync(true).GetAwaiter().GetResult();
        var status = manager.Status;
        Console.WriteLine($"{status.State}: {status.Summary}");
        // The exit code follows CanSearch rather than State.
        return status.CanSearch ? 0 : 3;
    }

    static int Takeover(string token, Dictionary<string, string> opts)
    {
        // Takeover runs synchronously; the outcome's message is printed on success as well as on
        // rejection.
        var outcome = Manager(AppSettings.Load(), opts).TakeOverAsync(token).GetAwaiter().GetResult();
        Console.WriteLine(outcome.IsValid
            ? $"Activated: {outcome.License!.Name}. {outcome.Message}"
            : $"Rejected: {outcome.Problem}{(outcome.Message.Length > 0 ? " - " + outcome.Message : "")}");
        return outcome.IsValid ? 0 : 3;
    }

    static int Deactivate()
    {
        var settings = AppSettings.Load();
        // This manager is built without a server URL or app version, and without applying any
        // --server option, because Deactivate takes no options.
        var manager = new LicenseManager(settings, new LicenseVerifier(LicensePolicy.PublicKey), new TrialStore(), LicensePolicy.BuildDate(typeof(LicenseCommand).Assembly));
        manager.Deactivate();
        // The confirmation is printed and 0 returned regardless of the manager's state before the
        // call.
        Console.WriteLine("Key removed from this installation.");
        return 0;
    }
}
