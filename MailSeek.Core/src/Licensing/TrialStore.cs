using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MailSeek.Core.Licensing;

/// <summary>
/// Keeps the trial's start in a file of its own under the local application data folder, beside
/// but outside the data folder: neither a new settings file nor a removed data folder starts the
/// trial again. The record carries a check value over the date, so a hand-edited date reads as
/// tampered instead of as a later start.
/// </summary>
public sealed class TrialStore : ITrialStore
{
    // Not a secret (it ships in the program); it only makes an edit that does not know it show.
    static readonly byte[] CheckKey = Encoding.UTF8.GetBytes("MailSeek trial record v1");

    readonly string _path;

    /// <param name="path">The record's file; by default <c>.mailseek-trial</c> in the local application data folder.</param>
    public TrialStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            ".mailseek-trial");
    }

    public DateTime? Read(out bool tampered)
    {
        tampered = false;
        string text;
        try
        {
            if (!File.Exists(_path)) return null;
            text = File.ReadAllText(_path).Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // There is a record but it cannot be read: that is not a first run.
            tampered = true;
            return null;
        }

        // "<ticks> <check>": anything else, or a check that does not match, is a record someone changed.
        var parts = text.Split(' ');
        if (parts.Length == 2
            && long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var ticks)
            && ticks <= DateTime.MaxValue.Ticks
            && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(parts[1]), Encoding.ASCII.GetBytes(Check(parts[0]))))
            return new DateTime(ticks, DateTimeKind.Utc);

        tampered = true;
        return null;
    }

    public void Write(DateTime startedUtc)
    {
        // Any existing record stays: a readable one holds the real start, and a damaged one must go
        // on ending the trial rather than be replaced by a fresh start.
        if (File.Exists(_path)) return;
        var ticks = startedUtc.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
        // A store that cannot remember reports no start date next time; it does not stop the program.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, ticks + " " + Check(ticks));
            File.Move(tmp, _path, overwrite: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Diagnostics.Log.Warn("trial record not written: " + ex.Message);
        }
    }

    static string Check(string ticks) => Convert.ToHexString(HMACSHA256.HashData(CheckKey, Encoding.ASCII.GetBytes(ticks)));
}
