namespace MailSeek.Core.Settings;

/// <summary>
/// The settings for one mail account, as a person or an administrator gives them.
/// </summary>
public sealed class MailAccountSetting
{
    /// <summary>
    /// Which account this describes. Left empty when the JSON predates it, in
    /// which case the host, port and username supply it.
    /// </summary>
    public string Key { get; set; } = "";

    public string DisplayName { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 993;
    public string Security { get; set; } = "tls";
    public string User { get; set; } = "";

    /// <summary>Folder names that are never indexed, matched against each segment of a folder's path.</summary>
    public List<string> ExcludedFolders { get; set; } = [];

    /// <summary>
    /// If these are not empty, only these folders and their children are indexed.
    /// Matched case-insensitively and relative to the mailbox root.
    /// </summary>
    public List<string> IncludeFolders { get; set; } = [];

    /// <summary>
    /// Whether a folder, by its path, falls inside the rules. A folder is read
    /// when none of its own segments is excluded and, if include rules exist,
    /// when it or an ancestor is in the include list. Exclusion wins.
    /// </summary>
    public bool Reads(string folderPath)
    {
        // A null path behaves like the mailbox root: no segments, so it can only be excluded by
        // nothing and is read unless include rules exist.
        folderPath ??= "";
        var segments = folderPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // Any segment matching counts, so excluding "Archive" also hides "Work\Archive\2020".
        // Exclusion is checked before the include rules so it always wins.
        if (segments.Any(segment => ExcludedFolders.Any(e =>
                segment.Equals(e.Trim(), StringComparison.OrdinalIgnoreCase))))
            return false;
        var includes = IncludeFolders
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Select(f => f.Trim().Trim('\\')).ToList();
        // With no usable include rules, everything not excluded is read.
        if (includes.Count == 0) return true;
        // Matching whole path segments keeps an include of "Work" from also taking in "Workshop",
        // while still taking in "Work\Projects".
        return includes.Any(w =>
            folderPath.Equals(w, StringComparison.OrdinalIgnoreCase)
            || folderPath.StartsWith(w + "\\", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The identity an account is labelled with, built from its user, host and
    /// port and lower-cased.
    /// </summary>
    public static string AddressOf(string host, int port, string user) =>
        $"imap://{user}@{host}:{port}".ToLowerInvariant();

    /// <summary>
    /// Fills in the identity and the display name from the username, the host
    /// and the port where they were not given. A display name that was given is
    /// kept, since a person who typed one means it.
    /// </summary>
    public MailAccountSetting Complete()
    {
        if (string.IsNullOrWhiteSpace(Key))
            Key = AddressOf(Host, Port, User);
        if (string.IsNullOrWhiteSpace(DisplayName))
            DisplayName = User.Contains('@') ? User : $"{User} at {Host}";
        return this;
    }
}
