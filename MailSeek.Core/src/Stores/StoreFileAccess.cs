using System.IO;
using XstReader;

namespace MailSeek.Core.Stores;

public sealed record StoreAccess(bool Readable, bool OpenInOutlook, string? Reason);

/// <summary>
/// Answers a file-system question, not an Outlook one: is this store's file there, can it be read,
/// and did reading it need a memory map. Each failure gets its own reason.
/// </summary>
public static class StoreFileAccess
{
    /// <summary>
    /// Opens the file through XstReader's own file source and reads the first block; files larger
    /// than 1 MiB get a second read from the middle of the file.
    /// </summary>
    public static StoreAccess Probe(string path)
    {
        try
        {
            using var src = new XstReader.XstFileSource(path);
            long len = src.Length;
            var buf = new byte[4096];
            // Files smaller than 4096 bytes are read only up to their length; a zero-length file
            // asks for no bytes.
            src.ReadExactly(0, buf, 0, (int)Math.Min(buf.Length, len));
            // Anything above 1 MiB (1,048,576 bytes) also gets a 4096-byte read starting at its
            // midpoint, which lies well inside the file.
            if (len > 1L << 20)
                src.ReadExactly(len / 2, buf, 0, buf.Length); // touch a second region deeper in the file
            // UsedMappedReads is read only after both reads, so it covers either read.
            return new StoreAccess(true, src.UsedMappedReads,
                src.UsedMappedReads ? "Open in Outlook; read through a memory map" : null);
        }
        catch (FileNotFoundException) { return new StoreAccess(false, false, "File not found"); }
        catch (DirectoryNotFoundException) { return new StoreAccess(false, false, "Drive or folder not available"); }
        catch (UnauthorizedAccessException) { return new StoreAccess(false, false, "Access denied"); }
        // Not every IOException means "in use" — other failures keep their original message.
        catch (IOException ex)
        {
            // The text is matched against the exception message, so only English-style wording
            // maps to "In use by another program".
            string msg = ex.Message.Contains("locked", StringComparison.OrdinalIgnoreCase)
                      || ex.Message.Contains("being used", StringComparison.OrdinalIgnoreCase)
                ? "In use by another program"
                : ex.Message;
            return new StoreAccess(false, false, msg);
        }
    }

    /// <summary>Convenience wrapper when only the yes/no result is needed.</summary>
    public static bool IsReadable(string path, out string? reason)
    {
        var a = Probe(path);
        reason = a.Readable ? null : a.Reason;
        return a.Readable;
    }
}
