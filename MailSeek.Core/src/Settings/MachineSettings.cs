namespace MailSeek.Core.Settings;

using Microsoft.Win32;

/// <summary>
/// Settings pushed to this machine by an administrator through group policy
/// or the Defaults key, so a company can require something once and have it
/// hold for everyone who signs in rather than relying on each of them to
/// choose correctly.
/// </summary>
public static class MachineSettings
{
    /// <summary>Values here suggest, but anyone may change them afterwards.</summary>
    public const string DefaultsKey = @"SOFTWARE\AllMailFound\Defaults";

    /// <summary>Values here are an Administrator's decision and win any disagreement.</summary>
    public const string PolicyKey = @"SOFTWARE\Policies\AllMailFound";

    /// <summary>
    /// Every name an administrator can set. Exists so a generator for the
    /// administrator's tool can list them without naming them twice.
    /// </summary>
    public static IReadOnlyList<string> KnownNames =>
        Known.Select(k => k.Name).ToList();

    /// <summary>Apply the settings that suggest rather than require. Absence is never an instruction.</summary>
    public static AppSettings ApplyDefaults(AppSettings settings) =>
        Apply(settings, DefaultsKey);

    /// <summary>Apply what an administrator requires.</summary>
    public static AppSettings ApplyPolicy(AppSettings settings) =>
        Apply(settings, PolicyKey);

    /// <summary>
    /// Reads the machine-wide key under HKEY_LOCAL_MACHINE, so a value here holds for every user
    /// who signs in on this machine.
    /// </summary>
    static AppSettings Apply(AppSettings settings, string subKey) =>
        Apply(settings, Read(subKey));

    /// <summary>Apply named values to the settings, ignoring any name that is not known.</summary>
    public static AppSettings Apply(AppSettings settings, IEnumerable<(string Name, object Value)> values)
    {
        // A name that matches no known setting finds a default tuple whose Apply is null, so the
        // null-conditional call skips it instead of throwing. When a name appears twice, the later
        // one wins.
        foreach (var (name, value) in values)
            Known.FirstOrDefault(k =>
                string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase))
                .Apply?.Invoke(settings, value);
        return settings;
    }

    static IEnumerable<(string Name, object Value)> Read(string subKey)
    {
        // Off Windows there is no registry, so both defaults and policy yield nothing and the
        // settings stay as given.
        if (!OperatingSystem.IsWindows()) yield break;
        RegistryKey? key;
        // A key that cannot be opened, whether missing or denied, counts the same as no
        // administrator settings at all.
        try { key = Registry.LocalMachine.OpenSubKey(subKey); }
        catch { yield break; }
        if (key is null) yield break;
        using (key)
        {
            string[] names;
            try { names = key.GetValueNames(); }
            catch { yield break; }
            foreach (var name in names)
            {
                object? value = null;
                // A single unreadable value is dropped while the rest are still applied.
                try { value = key.GetValue(name); }
                catch { }
                if (value is not null) yield return (name, value);
            }
        }
    }

    /// <summary>
    /// A registry DWORD or other non-string value becomes its text form, and surrounding whitespace
    /// is trimmed before any parse.
    /// </summary>
    static string Text(object value) =>
        (value as string ?? Convert.ToString(value) ?? "").Trim();

    /// <summary>
    /// Returns null rather than false for empty or unrecognised text, so a mistyped value leaves
    /// the setting alone instead of turning it off. For example, "1", "True" and "enabled" give
    /// true, and "maybe" gives null.
    /// </summary>
    static bool? Flag(object value)
    {
        if (value is int i) return i != 0;
        var s = Text(value);
        if (s.Length == 0) return null;
        if (bool.TryParse(s, out var b)) return b;
        if (int.TryParse(s, out var n)) return n != 0;
        return s.ToLowerInvariant() switch
        {
            "yes" or "on" or "enabled" => true,
            "no" or "off" or "disabled" => false,
            _ => null,
        };
    }

    /// <summary>
    /// A multi-string value is taken entry by entry. Anything else is split on ';' or '|', so
    /// "Junk; Spam|" gives ["Junk", "Spam"].
    /// </summary>
    static List<string> List(object value) => value switch
    {
        string[] entries => entries.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToList(),
        _ => Text(value).Split([';', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
    };

    /// <summary>
    /// Every setting an Administrator can make, with its name. An unknown name is
    /// ignored rather than rejected, so policy written for a later version does no
    /// harm on an older one.
    /// </summary>
    static readonly (string Name, Action<AppSettings, object> Apply)[] Known =
    [
        ("LicenseKey", (s, v) => { var t = Text(v); if (t.Length > 0) s.LicenseKey = t; }),
        ("LicenseServerUrl", (s, v) => { var t = Text(v); if (t.Length > 0) s.LicenseServerUrl = t; }),
        ("UpdateManifestUrl", (s, v) => { var t = Text(v); if (t.Length > 0) s.UpdateManifestUrl = t; }),
        ("CheckForUpdates", (s, v) => { if (Flag(v) is { } b) s.CheckForUpdates = b; }),
        ("StartWithWindows", (s, v) => { if (Flag(v) is { } b) s.StartWithWindows = b; }),
        ("StartMinimized", (s, v) => { if (Flag(v) is { } b) s.StartMinimized = b; }),
        ("LocalApiEnabled", (s, v) => { if (Flag(v) is { } b) s.LocalApiEnabled = b; }),
        ("EncryptIndex", (s, v) => { if (Flag(v) is { } b) s.EncryptIndex = b; }),
        ("IndexAttachmentContent", (s, v) => { if (Flag(v) is { } b) s.IndexAttachmentContent = b; }),
        ("SendCrashReports", (s, v) => { if (Flag(v) is { } b) s.SendCrashReports = b; }),
        ("AutoDiscoverStores", (s, v) => { if (Flag(v) is { } b) s.AutoDiscoverStores = b; }),
        ("PerformanceProfile", (s, v) => { var t = Text(v); if (t.Length > 0) s.PerformanceProfile = t; }),
        ("IndexPath", (s, v) => { var t = Text(v); if (t.Length > 0) s.IndexPath = t; }),
        ("ExcludedFolders", (s, v) => { var l = List(v); if (l.Count > 0) s.ExcludedFolders = l; }),
    ];
}
