using System.Security.Cryptography;
using System.Text;

namespace MailSeek.Licensing;

/// <summary>
/// Names this machine to the licence server. Built from the operating system's own machine id,
/// which survives renames and reinstalls of the program, and hashed so the raw id never leaves
/// the machine.
/// </summary>
public static class MachineId
{
    static readonly Lazy<string> Value = new(Compute);

    /// <summary>20 hex digits in groups of four, the same on every run.</summary>
    public static string Current => Value.Value;

    /// <summary>The machine's name, for the customer's list of seats.</summary>
    public static string FriendlyName => Environment.MachineName;

    static string Compute()
    {
        var raw = OsMachineId() ?? Environment.MachineName;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("MailSeek machine:" + raw.Trim().ToLowerInvariant()));
        var hex = Convert.ToHexString(hash, 0, 10);
        return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
    }

    static string? OsMachineId()
    {
        if (OperatingSystem.IsWindows())
            return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
        // systemd's id, then D-Bus's, which older systems keep instead.
        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try
            {
                var text = File.ReadAllText(path).Trim();
                if (text.Length > 0) return text;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return null;
    }
}
