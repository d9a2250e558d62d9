using System.Security.Cryptography;
using System.Text;

namespace MailSeek.Core.Settings;

/// <summary>
/// Keeps an IMAP password out of <see cref="AppSettings"/>. That file is plain
/// JSON and readable by any process of the signed-in user, so a cloud mailbox's
/// password does not belong in it.
/// </summary>
public static class MailCredentials
{
    /// <summary>
    /// One file per account, named by a hash of it, so a password is
    /// discoverable from the account alone and both sides compute the same
    /// path.
    /// </summary>
    public static string Folder => Path.Combine(AppPaths.DataDir, "credentials");

    public static string FileFor(string accountKey)
    {
        // Lower-casing before hashing lets keys that differ only in case find the same file. Only
        // the first 16 hex characters, or 64 bits of the SHA-256, name the file.
        var hash = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(accountKey.ToLowerInvariant())))[..16].ToLowerInvariant();
        return Path.Combine(Folder, hash + ".cred");
    }

    /// <summary>
    /// Protect the secret for this machine and this user and write it where
    /// <see cref="Load"/> expects to find it.
    /// </summary>
    public static void Save(string accountKey, string secret)
    {
        // The folder is created on first save, so Load and Delete must tolerate it being absent.
        Directory.CreateDirectory(Folder);
        // Overwrites any earlier password for the same account.
        File.WriteAllBytes(FileFor(accountKey), Protect(Encoding.UTF8.GetBytes(secret)));
    }

    public static string? Load(string accountKey)
    {
        try
        {
            var file = FileFor(accountKey);
            if (!File.Exists(file)) return null;
            return Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(file)));
        }
        catch
        {
            // Unreadable: it was protected under another account, was copied
            // here, or the disk failed. The account simply shows as wanting a
            // password.
            return null;
        }
    }

    public static void Delete(string accountKey)
    {
        // A missing file or a failed delete is ignored, so deleting an account never throws from
        // here.
        try { File.Delete(FileFor(accountKey)); } catch { }
    }

    /// <summary>
    /// On Windows these are protected under the signed-in user with no entropy.
    /// Elsewhere they are kept in the clear.
    /// </summary>
    static byte[] Protect(byte[] secret) =>
        OperatingSystem.IsWindows()
            ? ProtectedData.Protect(secret, null, DataProtectionScope.CurrentUser)
            : secret;

    /// <summary>
    /// Must mirror Protect exactly. On Windows, data protected for another user or machine throws,
    /// and Load turns that into null.
    /// </summary>
    static byte[] Unprotect(byte[] stored) =>
        OperatingSystem.IsWindows()
            ? ProtectedData.Unprotect(stored, null, DataProtectionScope.CurrentUser)
            : stored;
}
