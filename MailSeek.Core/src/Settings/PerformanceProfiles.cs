namespace MailSeek.Core.Settings;

/// <summary>
/// How hard the indexer is allowed to work. The stored value is the word, as written to the
/// settings file; these constants exist so code branches on names rather than string literals
/// and a typo fails to compile instead of silently meaning "automatic".
/// </summary>
public static class PerformanceProfiles
{
    /// <summary>
    /// These words are persisted in the settings file; changing one breaks settings that are
    /// already saved.
    /// </summary>
    public const string Automatic = "auto";
    public const string Maximum = "max";
    public const string Minimal = "min";
    public const string Custom = "custom";
}
