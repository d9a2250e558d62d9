using System.Security.Cryptography;

namespace MailSeek.Licensing;

/// <summary>
/// The vendor's side: holds the private key (ECDSA over P-256) and signs licences with it. The
/// private key is never part of the program; only its public half is, in
/// <see cref="LicensePolicy.PublicKey"/>.
/// </summary>
public sealed class LicenseSigner : IDisposable
{
    readonly ECDsa _key;

    LicenseSigner(ECDsa key) => _key = key;

    public static LicenseSigner Generate() => new(ECDsa.Create(ECCurve.NamedCurves.nistP256));

    /// <summary>Reads a private key as written by <see cref="ExportPrivateKey"/> (PKCS#8 PEM).</summary>
    public static LicenseSigner Load(string pem)
    {
        var key = ECDsa.Create();
        key.ImportFromPem(pem);
        return new LicenseSigner(key);
    }

    public string ExportPrivateKey() => _key.ExportPkcs8PrivateKeyPem();

    /// <summary>The public key as base64 of its SubjectPublicKeyInfo, the form <see cref="LicenseVerifier"/> takes.</summary>
    public string ExportPublicKey() => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    public string Issue(License license)
    {
        var payload = LicenseCodec.Encode(license);
        return LicenseCodec.Join(payload, _key.SignData(payload, HashAlgorithmName.SHA256));
    }

    public void Dispose() => _key.Dispose();
}
