namespace MailSeek.Core.Settings;

/// <summary>
/// The IMAP servers the major mail providers publish, with advice for those
/// that refuse an ordinary password.
/// </summary>
public sealed record MailProvider(
    string Name, string[] Domains,
    string Host, int Port, string Security,
    string? Advice = null)
{
    /// <summary>
    /// Shared by every provider that requires an app password, so the wording changes in one place.
    /// </summary>
    const string AppPasswordAdvice = "This provider does not accept your ordinary password here. Create an app password in your account's security settings and use that.";

    /// <summary>The known providers, looked up by the domain of a mailbox address.</summary>
    public static readonly MailProvider[] Known =
    [
        new("Gmail", ["gmail.com", "googlemail.com"],
            "imap.gmail.com", 993, "tls", AppPasswordAdvice),
        new("Outlook.com", ["outlook.com", "hotmail.com", "live.com", "msn.com"],
            "outlook.office365.com", 993, "tls", AppPasswordAdvice),
        new("Microsoft 365", ["office365.com"],
            "outlook.office365.com", 993, "tls", AppPasswordAdvice),
        new("Yahoo Mail", ["yahoo.com", "ymail.com", "rocketmail.com"],
            "imap.mail.yahoo.com", 993, "tls", AppPasswordAdvice),
        new("iCloud Mail", ["icloud.com", "me.com", "mac.com"],
            "imap.mail.me.com", 993, "tls", AppPasswordAdvice),
        new("Fastmail", ["fastmail.com", "fastmail.fm"],
            "imap.fastmail.com", 993, "tls", AppPasswordAdvice),
        new("Proton Mail Bridge", ["proton.me", "protonmail.com"],
            "127.0.0.1", 1143, "starttls",
            "Proton Mail is only reachable through Proton Mail Bridge running on this PC. Take the password from Bridge, not from your Proton account."),
        new("Zoho Mail", ["zoho.com", "zohomail.com"],
            "imap.zoho.com", 993, "tls"),
        new("GMX", ["gmx.com", "gmx.net", "gmx.de"],
            "imap.gmx.com", 993, "tls"),
        new("AOL Mail", ["aol.com"],
            "imap.aol.com", 993, "tls", AppPasswordAdvice),
    ];

    /// <summary>The provider whose domain a mailbox uses, if it uses one of them.</summary>
    public static MailProvider? For(string address)
    {
        // The last '@' is used, so a local part containing '@' still yields the domain after it.
        var at = (address ?? "").LastIndexOf('@');
        // No '@' or a trailing '@' means there is no domain to look up.
        if (at < 0 || at == address.Length - 1) return null;
        var domain = address[(at + 1)..].Trim().ToLowerInvariant();
        // Domains match exactly after lower-casing, so a subdomain such as "mail.gmail.com" is not
        // recognised.
        return Known.FirstOrDefault(p => p.Domains.Contains(domain));
    }

    /// <summary>
    /// The account settings for a mailbox on this domain. For a domain that is
    /// not known the host is left blank and the port and security are the
    /// usual ones.
    /// </summary>
    public static MailAccountSetting Suggest(string address)
    {
        // For does not look at case or surrounding spaces, but address.Trim() below will throw on
        // null even though For accepts it.
        var p = For(address);
        return new MailAccountSetting
        {
            User = address.Trim(),
            Host = p?.Host ?? "",
            Port = p?.Port ?? 993,
            Security = p?.Security ?? "tls",
            DisplayName = p is null ? "" : $"{address.Trim()} ({p.Name})",
        };
    }
}
