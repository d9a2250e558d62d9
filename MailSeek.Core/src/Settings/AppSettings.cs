using System.Text.Json;
using System.Text.Json.Serialization;

namespace MailSeek.Core.Settings;

/// <summary>
/// Everything the user can choose, kept as JSON in <see cref="AppPaths.SettingsFile"/>. The
/// administrator's defaults apply on the first run only; the administrator's policy on every load.
/// </summary>
public sealed class AppSettings
{
    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    // --- Stores and accounts ---
    public List<StoreSetting> Stores { get; set; } = [];
    public List<MailAccountSetting> Accounts { get; set; } = [];
    public bool AutoDiscoverStores { get; set; } = true;
    public List<string> ExcludedFolders { get; set; } = [];
    public bool IndexJunk { get; set; }
    public List<string> OwnAddresses { get; set; } = [];
    public int FileCheckIntervalSeconds { get; set; } = 60;
    public int OutlookSweepIntervalSeconds { get; set; } = 900;

    // --- Index ---
    /// <summary>Where the index lives; empty means the data folder.</summary>
    public string? IndexPath { get; set; }
    public bool EncryptIndex { get; set; }
    public bool IndexAttachmentContent { get; set; }

    [JsonIgnore]
    public string EffectiveIndexPath =>
        string.IsNullOrWhiteSpace(IndexPath) ? Path.Combine(AppPaths.DataDir, "index") : IndexPath;

    // --- Application ---
    public string? UpdateManifestUrl { get; set; }
    public bool CheckForUpdates { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool StartMinimized { get; set; }
    public bool LocalApiEnabled { get; set; }
    public bool SendCrashReports { get; set; }

    // --- Licence ---
    public string? LicenseKey { get; set; }
    public string? LicenseServerUrl { get; set; }
    public bool LicenseActivated { get; set; }
    public DateTime? LicenseActivatedUtc { get; set; }
    public bool LicenseSignedOut { get; set; }
    public DateTime? LicenseValidatedUtc { get; set; }

    // --- Performance ---
    public string PerformanceProfile { get; set; } = PerformanceProfiles.Automatic;
    public int Threads { get; set; }
    public int BlockCacheMB { get; set; }
    public int IndexBufferMB { get; set; }
    public bool? ServerGC { get; set; }
    public int MinFreeMemoryMB { get; set; }

    [JsonIgnore]
    public PerformanceProfile Performance => Settings.PerformanceProfile.Resolve(this);

    /// <summary>The saved settings, or new ones on the first run; the policy applies either way.</summary>
    public static AppSettings Load()
    {
        AppSettings? settings = null;
        try
        {
            if (File.Exists(AppPaths.SettingsFile))
                settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile), JsonOptions);
        }
        catch (Exception ex)
        {
            Diagnostics.Log.Warn("settings unreadable, starting from defaults: " + ex.Message);
        }
        settings ??= MachineSettings.ApplyDefaults(new AppSettings());
        return MachineSettings.ApplyPolicy(settings);
    }

    /// <summary>Written to a side file and renamed, so a crash mid-write keeps the old file.</summary>
    public void Save()
    {
        Directory.CreateDirectory(AppPaths.DataDir);
        var tmp = AppPaths.SettingsFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions));
        File.Move(tmp, AppPaths.SettingsFile, overwrite: true);
    }
}

/// <summary>One configured store: an Outlook data file, a mail folder or an IMAP account.</summary>
public sealed class StoreSetting
{
    public string Path { get; set; } = "";
    /// <summary>One of <c>SourceKinds</c>; empty counts as an Outlook data file.</summary>
    public string Kind { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>Added by the user rather than found by discovery.</summary>
    public bool Manual { get; set; }
}

/// <summary>Where the application keeps its data.</summary>
public static class AppPaths
{
    public static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "MailSeek");

    public static string SettingsFile => Path.Combine(DataDir, "settings.json");
    public static string StateFile => Path.Combine(DataDir, "state.json");
    public static string LogFile => Path.Combine(DataDir, "mailseek.log");
}
