using System.Security.Cryptography;
using System.Text;

namespace MailSeek.Core.Stores;

/// <summary>A store file on disk, identified by its path.</summary>
public sealed record StoreFile(string Path)
{
    /// <summary>Stable selection/index key, derived from the normalised path.</summary>
    public string Key => StoreKey.For(Path);

    /// <summary>Account name, else the file's own name.</summary>
    public string Name => StoreKey.DisplayName(Path);

    public bool Exists => File.Exists(Path);
    /// <summary>
    /// A file removed between the two checks makes FileInfo.Length throw.
    /// </summary>
    public long Length => Exists ? new FileInfo(Path).Length : 0;
}

public static class StoreKey
{
    /// <summary>Stable key for a store path: lower-cased normalised path, hashed. Hashing keeps
    /// the key filename-safe and fixed-width.</summary>
    public static string For(string path)
    {
        string norm = Normalize(path);
        byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(norm));
        // Keeps the first 8 bytes of the SHA-256 hash, giving a 16-character lower-case hex key.
        // Because it is built from Normalize, paths that differ only by case or a trailing
        // backslash share one key.
        return Convert.ToHexString(h[..8]).ToLowerInvariant();
    }

    /// <summary>Lower-cases and normalises a store path for key and display purposes. Strings that
    /// carry a scheme (<c>://</c>) are trimmed and lower-cased but NOT passed through
    /// <see cref="Path.GetFullPath(string)"/> — that would treat them as relative paths.
    /// File-system paths get full normalisation.</summary>
    public static string Normalize(string path)
    {
        // Strings with a scheme have no filesystem meaning — normalize as lower-cased string.
        if (path.Contains("://", StringComparison.Ordinal))
            return path.Trim().ToLowerInvariant();
        try { path = Path.GetFullPath(path); } catch { /* keep as given */ }
        // Trailing backslashes are removed, so a drive root like "C:\" becomes "c:".
        return path.Trim().TrimEnd('\\').ToLowerInvariant();
    }

    /// <summary>Account name for display. Outlook titles many files "account - name";
    /// when the part before " - " is an e-mail address, that part is shown. A filename without the
    /// convention keeps its full name.</summary>
    public static string DisplayName(string path)
    {
        string file = Path.GetFileNameWithoutExtension(path);
        int i = file.IndexOf(" - ", StringComparison.Ordinal);
        return i > 3 && file[..i].Contains('@') ? file[..i] : file;
    }
}
