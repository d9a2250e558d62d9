using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace MailSeek.Licensing;

/// <summary>
/// The text form of a licence key: the payload and its signature, each in URL-safe base64
/// without padding, joined by a dot. The payload is a small binary record, so a key stays short
/// enough to paste.
/// </summary>
public static class LicenseCodec
{
    const byte Version = 1;

    /// <summary>A new random licence id: 16 hex digits.</summary>
    public static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8));

    /// <summary>
    /// Splits a token into payload and signature, checking the format only. Whitespace anywhere
    /// is ignored: mail programs and ticket systems wrap a long key with spaces and line breaks.
    /// </summary>
    public static bool TryParse(string token, out byte[] payload, out byte[] signature)
    {
        payload = signature = [];
        var compact = new string(token.Where(c => !char.IsWhiteSpace(c)).ToArray());
        var parts = compact.Split('.');
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0) return false;
        if (FromBase64Url(parts[0]) is not { } p || FromBase64Url(parts[1]) is not { } s) return false;
        payload = p;
        signature = s;
        return true;
    }

    /// <summary>The licence a payload describes; null when it is not one this version can read.</summary>
    public static License? Decode(byte[] payload)
    {
        try
        {
            using var reader = new BinaryReader(new MemoryStream(payload), Encoding.UTF8);
            if (reader.ReadByte() != Version) return null;
            var id = reader.ReadString();
            var name = reader.ReadString();
            var email = reader.ReadString();
            var edition = (LicenseEdition)reader.ReadByte();
            var seats = reader.ReadByte();
            var issued = DateOnly.FromDayNumber(reader.ReadInt32());
            var updatesUntil = DateOnly.FromDayNumber(reader.ReadInt32());
            // Day number 0 (1 January of year 1) stands for "never expires".
            var expires = reader.ReadInt32();
            if (!Enum.IsDefined(edition) || reader.BaseStream.Position != payload.Length) return null;
            return new License(id, name, email, edition, seats, issued, updatesUntil,
                expires == 0 ? null : DateOnly.FromDayNumber(expires));
        }
        catch (Exception ex) when (ex is IOException or ArgumentOutOfRangeException or FormatException)
        {
            return null;
        }
    }

    internal static byte[] Encode(License license)
    {
        using var buffer = new MemoryStream();
        using (var writer = new BinaryWriter(buffer, Encoding.UTF8))
        {
            writer.Write(Version);
            writer.Write(license.Id);
            writer.Write(license.Name);
            writer.Write(license.Email);
            writer.Write((byte)license.Edition);
            writer.Write(license.Seats);
            writer.Write(license.Issued.DayNumber);
            writer.Write(license.UpdatesUntil.DayNumber);
            writer.Write(license.Expires?.DayNumber ?? 0);
        }
        return buffer.ToArray();
    }

    internal static string Join(byte[] payload, byte[] signature) =>
        Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(signature);

    static byte[]? FromBase64Url(string text)
    {
        try { return Base64Url.DecodeFromChars(text); }
        catch (FormatException) { return null; }
    }
}
