// Part of the XstReader stand-in (see README.md): the XstReader library is not served by any
// registry. This class is written from the published MS-OXRTFCP specification ("Rich Text Format
// (RTF) Compression Algorithm"), not from any library's code, and really decompresses.

using System.Buffers.Binary;
using System.Text;

namespace XstReader.Common;

/// <summary>
/// Turns the value of PR_RTF_COMPRESSED (PidTagRtfCompressed) back into RTF: either the
/// LZ77-style "LZFu" compressed form or the stored "MELA" uncompressed form.
/// </summary>
public sealed class RtfDecompressor
{
    private const uint Compressed = 0x75465A4C;   // "LZFu"
    private const uint Uncompressed = 0x414C454D; // "MELA"
    private const int HeaderSize = 16;
    private const int DictionarySize = 4096;

    /// <summary>The text both writer and reader start the 4096-byte dictionary with (207 bytes),
    /// so a typical RTF header compresses to a few references.</summary>
    private static readonly byte[] Preload = Encoding.ASCII.GetBytes(
        "{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}{\\f0\\fnil \\froman \\fswiss \\fmodern \\fscript " +
        "\\fdecor MS Sans SerifSymbolArialTimes New RomanCourier{\\colortbl\\red0\\green0\\blue0\r\n" +
        "\\par \\pard\\plain\\f0\\fs20\\b\\i\\u\\tab\\tx");

    /// <summary>
    /// Decompresses <paramref name="data"/> (the whole property value, header included) into a
    /// new stream positioned at its start. With <paramref name="enforceCrc"/> a compressed body
    /// whose CRC does not match the header is refused rather than decoded.
    /// </summary>
    /// <exception cref="InvalidDataException">The header is short or of an unknown type, or the
    /// CRC is enforced and wrong.</exception>
    public MemoryStream Decompress(byte[] data, bool enforceCrc = false)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length < HeaderSize)
            throw new InvalidDataException("compressed RTF shorter than its header");

        // COMPSIZE counts the bytes after itself; a value past the end of the buffer is clamped,
        // since a truncated value still decodes up to where it stops.
        long compSize = BinaryPrimitives.ReadUInt32LittleEndian(data);
        int rawSize = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4)), int.MaxValue);
        uint type = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8));
        uint crc = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(12));
        int end = (int)Math.Min(data.Length, compSize + 4);
        if (end < HeaderSize) end = HeaderSize;

        switch (type)
        {
            case Uncompressed:
            {
                // The RTF is stored as is; RAWSIZE says how much of it is real.
                int length = Math.Min(rawSize, end - HeaderSize);
                var ms = new MemoryStream(length);
                ms.Write(data, HeaderSize, length);
                ms.Position = 0;
                return ms;
            }
            case Compressed:
            {
                if (enforceCrc && Crc(data.AsSpan(HeaderSize, end - HeaderSize)) != crc)
                    throw new InvalidDataException("compressed RTF CRC mismatch");
                var ms = Inflate(data, end, rawSize);
                ms.Position = 0;
                return ms;
            }
            default:
                throw new InvalidDataException($"unknown compressed RTF type 0x{type:X8}");
        }
    }

    /// <summary>
    /// Runs of one control byte and up to eight tokens, read least significant bit first: a 0 bit
    /// is a literal byte, a 1 bit a big-endian 16-bit reference (12-bit dictionary offset, 4-bit
    /// length minus 2). A reference to the current write position marks the end.
    /// </summary>
    private static MemoryStream Inflate(byte[] data, int end, int rawSize)
    {
        var dictionary = new byte[DictionarySize];
        Preload.CopyTo(dictionary, 0);
        int write = Preload.Length;
        // RAWSIZE is only a capacity hint: a stream that lies about it still decodes.
        var output = new MemoryStream(Math.Clamp(rawSize, 0, 1 << 20));
        int pos = HeaderSize;

        while (pos < end)
        {
            int control = data[pos++];
            for (int bit = 0; bit < 8 && pos < end; bit++)
            {
                if ((control & (1 << bit)) == 0)
                {
                    byte b = data[pos++];
                    output.WriteByte(b);
                    dictionary[write] = b;
                    write = (write + 1) % DictionarySize;
                    continue;
                }
                // A reference cut off by the end of the data ends the stream.
                if (pos + 2 > end) return output;
                int reference = data[pos] << 8 | data[pos + 1];
                pos += 2;
                int offset = reference >> 4;
                int length = (reference & 0x0F) + 2;
                if (offset == write) return output;
                // Byte by byte, so a reference may overlap the bytes it is itself writing.
                for (int i = 0; i < length; i++)
                {
                    byte b = dictionary[(offset + i) % DictionarySize];
                    output.WriteByte(b);
                    dictionary[write] = b;
                    write = (write + 1) % DictionarySize;
                }
            }
        }
        return output;
    }

    private static readonly uint[] CrcTable = BuildCrcTable();

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }

    /// <summary>The format's CRC-32: the usual reflected polynomial, but started at 0 and not
    /// inverted at the end, taken over everything after the header.</summary>
    private static uint Crc(ReadOnlySpan<byte> bytes)
    {
        uint crc = 0;
        foreach (byte b in bytes) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }
}
