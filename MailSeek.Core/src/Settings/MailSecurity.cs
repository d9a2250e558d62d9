namespace MailSeek.Core.Settings;

/// <summary>How an account reaches its server. The values travel in saved settings.</summary>
public static class MailSecurity
{
    /// <summary>
    /// These strings are stored in settings, so renaming one orphans the accounts already saved
    /// with it.
    /// </summary>
    public const string Tls = "tls";
    public const string StartTls = "starttls";
    public const string None = "none";
}
