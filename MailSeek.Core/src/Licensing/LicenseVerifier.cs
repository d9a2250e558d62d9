using System.Security.Cryptography;

namespace MailSeek.Licensing;

/// <summary>Why a key is not, or no longer, a working licence.</summary>
public enum LicenseProblem
{
    None,
    /// <summary>The text is not a licence key at all, or its contents cannot be read.</summary>
    Malformed,
    /// <summary>The key was not signed with the private half of the public key this build holds.</summary>
    BadSignature,
    /// <summary>The licence's own expiry date has passed.</summary>
    LicenseExpired,
    /// <summary>This build is newer than the end of the licence's updates period.</summary>
    AfterUpdatesPeriod,
    /// <summary>The server does not know the key, or refused it without a more particular reason.</summary>
    NotLicensed,
    SeatLimit,
    Revoked,
    Suspended,
    /// <summary>A takeover was asked for too soon after the last one.</summary>
    TakeOverCooldown,
    ServerUnreachable,
}

/// <summary>The verdict on one key; <see cref="License"/> is set once the signature holds.</summary>
public sealed record LicenseCheck(LicenseProblem Problem, License? License)
{
    public bool IsValid => Problem == LicenseProblem.None;
}

/// <summary>Checks a licence key offline: its signature, its expiry and its updates period.</summary>
public sealed class LicenseVerifier : IDisposable
{
    readonly ECDsa _key;

    /// <param name="publicKey">Base64 of the SubjectPublicKeyInfo, as <see cref="LicenseSigner.ExportPublicKey"/> writes it.</param>
    public LicenseVerifier(string publicKey)
    {
        _key = ECDsa.Create();
        _key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
    }

    /// <param name="today">The day to check the expiry against.</param>
    /// <param name="buildDate">The day this build was made: a licence covers builds up to the end of its updates period.</param>
    public LicenseCheck Check(string token, DateOnly today, DateOnly buildDate)
    {
        if (!LicenseCodec.TryParse(token, out var payload, out var signature))
            return new LicenseCheck(LicenseProblem.Malformed, null);
        // The signature first: nothing in an unsigned payload is worth reading.
        if (!_key.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            return new LicenseCheck(LicenseProblem.BadSignature, null);
        if (LicenseCodec.Decode(payload) is not { } license)
            return new LicenseCheck(LicenseProblem.Malformed, null);
        // Both dates are inclusive: the licence works on its expiry day, and covers a build made
        // on the last day of its updates period.
        if (license.Expires is { } expires && today > expires)
            return new LicenseCheck(LicenseProblem.LicenseExpired, license);
        if (buildDate > license.UpdatesUntil)
            return new LicenseCheck(LicenseProblem.AfterUpdatesPeriod, license);
        return new LicenseCheck(LicenseProblem.None, license);
    }

    public void Dispose() => _key.Dispose();
}
