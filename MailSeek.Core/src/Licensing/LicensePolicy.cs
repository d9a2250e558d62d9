using System.Globalization;
using System.Reflection;

namespace MailSeek.Licensing;

/// <summary>The fixed terms of licensing in this build.</summary>
public static class LicensePolicy
{
    /// <summary>
    /// The public half of the licence signing key (base64 SubjectPublicKeyInfo, ECDSA P-256). Its
    /// private half was not kept, so no key that verifies with it can be made.
    /// </summary>
    public const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEAP9aWmhgLzHFJyjfW8SiMwB2VVttjU1bgT78pKbsbe7dIIiEgMaQ+4TjMNQo0dB0gAo1/CiIp4WGIXcq9qfLAQ==";

    /// <summary>How long a key counts without the server: a pending activation, or since the last successful validation.</summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(30);

    /// <summary>How often the activation is confirmed with the server when nobody forces it.</summary>
    public static readonly TimeSpan RevalidateEvery = TimeSpan.FromDays(1);

    /// <summary>
    /// The day the assembly was built, which the build writes into it as the
    /// <c>BuildDate</c> assembly metadata (yyyy-MM-dd, UTC). An assembly without one counts as
    /// built today, the strictest reading of the updates period.
    /// </summary>
    public static DateOnly BuildDate(Assembly assembly) =>
        DateOnly.TryParseExact(Metadata(assembly, "BuildDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : DateOnly.FromDateTime(DateTime.UtcNow);

    /// <summary>
    /// The licence server this build was made for (<c>LicenseServerUrl</c> assembly metadata,
    /// set with <c>-p:LicenseServerUrl=...</c>); null when it was built without one.
    /// </summary>
    public static string? LicenseServerUrl(Assembly assembly) =>
        Metadata(assembly, "LicenseServerUrl") is { Length: > 0 } url ? url : null;

    static string? Metadata(Assembly assembly, string key) =>
        assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value;
}
