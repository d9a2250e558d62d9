// Part of a stand-in for the XstReader library: it reads a JSON description of a store, not real
// .pst/.ost files (see README.md, "stubs/XstReader").
namespace XstReader;

/// <summary>
/// Raw reads of a store file's bytes. The file is shared for reading and writing, so a file
/// another program has open can still be read; the failures of opening it (not found, access
/// denied, locked) come out as the file system's own exceptions.
/// </summary>
public sealed class XstFileSource(string path) : IDisposable
{
    private readonly FileStream _stream = new(path, FileMode.Open, FileAccess.Read,
        FileShare.ReadWrite | FileShare.Delete);

    public long Length => _stream.Length;

    /// <summary>This source always reads through the file stream, never through a memory map.</summary>
    public bool UsedMappedReads => false;

    /// <summary>Reads <paramref name="count"/> bytes at <paramref name="position"/>; a read past the
    /// end throws <see cref="EndOfStreamException"/>.</summary>
    public void ReadExactly(long position, byte[] buffer, int offset, int count)
    {
        _stream.Position = position;
        _stream.ReadExactly(buffer, offset, count);
    }

    public void Dispose() => _stream.Dispose();
}
