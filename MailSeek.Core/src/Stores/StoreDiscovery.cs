using System.IO;
using System.Text;
using Microsoft.Win32;

namespace MailSeek.Core.Stores;

/// <summary>Finds local Outlook data files (.pst/.ost): the paths the Outlook profiles and the
/// search catalog name in the registry, and the folders Outlook keeps its files in by default.
/// </summary>
public static class StoreDiscovery
{
    /// <summary>subkey name -&gt; the data file path the account subkey holds, for finding a store's
    /// file from its record key.</summary>
    public static IReadOnlyDictionary<string, string> ProfileSectionPaths()
    {
        // Keys compare case-insensitively, so the same account subkey seen under several Office
        // versions or profiles keeps the name found first, and 16.0 is read before 15.0 and 14.0.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var version in OfficeVersions)
            {
                using var profiles = Registry.CurrentUser.OpenSubKey(
                    $@"Software\Microsoft\Office\{version}\Outlook\Profiles");
                if (profiles is null) continue;
                foreach (var profileName in profiles.GetSubKeyNames())
                {
                    using var profile = profiles.OpenSubKey(profileName);
                    if (profile is null) continue;
                    foreach (var sub in profile.GetSubKeyNames())
                    {
                        // Subkeys whose names are not exactly 32 characters long are skipped
                        // without being opened.
                        if (sub.Length != 32) continue;   // the 32-hex account subkeys, not service keys
                        using var acct = profile.OpenSubKey(sub);
                        if (acct is null) continue;
                        // 001f6700 is tried first, then 001f6610; the first non-empty value wins.
                        foreach (var valueName in new[] { "001f6700", "001f6610" })
                        {
                            // A value of two bytes or fewer holds at most one UTF-16 character, so
                            // it is never read as a path.
                            if (acct.GetValue(valueName) is byte[] b && b.Length > 2)
                            {
                                // The registry value is UTF-16 with a terminating NUL; stripping
                                // the NULs and then whitespace leaves an empty string for blank
                                // values, and those are ignored.
                                var path = Encoding.Unicode.GetString(b).TrimEnd('\0').Trim();
                                if (path.Length > 0 && !map.ContainsKey(sub))
                                    map[sub] = path;
                            }
                        }
                    }
                }
            }
        }
        catch { /* registry unavailable — no section is mapped */ }
        return map;
    }

    static readonly string[] OfficeVersions = { "16.0", "15.0", "14.0" };

    public static IReadOnlyList<string> Discover()
    {
        var found = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Registry paths go first, so when both sources name the same file, the path is kept as
        // the registry wrote it.
        foreach (var p in FromRegistry()) Add(p);
        foreach (var p in FromDefaultFolders()) Add(p);
        return found;

        void Add(string? p)
        {
            if (string.IsNullOrWhiteSpace(p)) return;
            // Registry values may hold quoted paths; quotes and spaces are stripped before the
            // extension check and the existence check.
            p = p.Trim().Trim('"');
            if (!p.EndsWith(".pst", StringComparison.OrdinalIgnoreCase)
                && !p.EndsWith(".ost", StringComparison.OrdinalIgnoreCase)) return;
            if (!File.Exists(p)) return;               // unmounted drive/network share — skip quietly
            // Duplicates are detected on the normalised path, so "C:\A\x.pst" and "c:\a\X.PST"
            // count as one file and only the first spelling is returned.
            if (seen.Add(StoreKey.Normalize(p))) found.Add(p);
        }
    }

    public static IReadOnlyList<string> FromRegistry()
    {
        var found = new List<string>();
        try
        {
            foreach (var version in OfficeVersions)
            {
                // Per-user profiles: Profiles → <ProfileName> → <account subkey> → 001f6700 = file path.
                using (var profiles = Registry.CurrentUser.OpenSubKey(
                    $@"Software\Microsoft\Office\{version}\Outlook\Profiles"))
                {
                    if (profiles is not null) WalkProfiles(profiles, found, 0);
                }

                // The Search Catalog names its values after the store paths.
                using (var cat = Registry.CurrentUser.OpenSubKey(
                    $@"Software\Microsoft\Office\{version}\Outlook\Search\Catalog"))
                {
                    // Value names are added without filtering; Discover drops any that do not end
                    // in .pst or .ost or do not exist.
                    if (cat is not null) found.AddRange(cat.GetValueNames());
                }
            }

            // Legacy profile location: Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles
            using var legacy = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles");
            // This key is walked once, after the per-version loop. An exception anywhere in the
            // try ends the whole registry search, but paths already collected are still returned.
            if (legacy is not null) WalkProfiles(legacy, found, 0);
        }
        catch { /* registry unavailable — fall through to folders */ }
        return found;
    }

    /// <summary>Collects the path values 001f6700/001f6610/001e6700/001e6610 from a profile key and
    /// all its subkeys. Depth-limited — nothing below depth 6 is visited.</summary>
    static void WalkProfiles(RegistryKey key, List<string> result, int depth)
    {
        // Depth starts at 0, so keys at depths 0 through 6 are read and deeper ones are cut off.
        if (depth > 6) return;
        foreach (var valueName in new[] { "001f6700", "001f6610", "001e6700", "001e6610" })
        {
            try
            {
                // Values that are not byte arrays are ignored, as are values of two bytes or
                // fewer.
                if (key.GetValue(valueName) is byte[] b && b.Length > 2)
                {
                    // 001f… values are PT_UNICODE, 001e… values are PT_STRING8 in the ANSI code page —
                    // trim the trailing NULs.
                    var s = valueName.StartsWith("001f", StringComparison.OrdinalIgnoreCase)
                        ? Encoding.Unicode.GetString(b)
                        : (CodePagesEncodingProvider.Instance.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage) ?? Encoding.Default).GetString(b);
                    // Both empty and partial paths are allowed through here; Discover filters them
                    // out later.
                    result.Add(s.TrimEnd('\0'));
                }
            }
            catch { }
        }
        string[] subs;
        // If the subkeys cannot be listed, the values already collected from this key are kept.
        try { subs = key.GetSubKeyNames(); } catch { return; }
        foreach (var sub in subs)
        {
            try
            {
                using var child = key.OpenSubKey(sub);
                if (child is not null) WalkProfiles(child, result, depth + 1);
            }
            catch { }
        }
    }

    /// <summary>The folders Outlook keeps its data files in by default, searched for .pst and .ost
    /// files alongside the registry.</summary>
    public static IReadOnlyList<string> FromDefaultFolders()
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var roots = new[]
        {
            Path.Combine(local, "Microsoft", "Outlook"),
            Path.Combine(docs, "Outlook Files"),
            Path.Combine(docs, "Outlook-Dateien"),          // localized Documents folders
        };
        var found = new List<string>();
        foreach (var dir in roots)
        {
            try
            {
                if (!Directory.Exists(dir)) continue;
                // Only the top level of each folder is searched, since no recursion option is
                // given.
                found.AddRange(Directory.EnumerateFiles(dir, "*.pst"));
                found.AddRange(Directory.EnumerateFiles(dir, "*.ost"));
            }
            catch { /* unreadable folder — skip */ }
        }
        return found;
    }
}
