using OpenMcdf;

namespace MailSeek.Core.Sources.Msg;

/// <summary>
/// Read-only view of an OLE compound file (.msg, .doc, .xls, .ppt) held in memory: storages and
/// the streams in them, looked up by name. The format work is OpenMcdf's.
/// </summary>
public sealed class CompoundFile
{
    private static ReadOnlySpan<byte> Magic => [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    /// <summary>Reads the whole file first, opened with read sharing so a file another program
    /// has open (a message shown by Outlook) can still be read.</summary>
    public static CompoundFile Load(string path)
    {
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var data = new byte[s.Length];
        s.ReadExactly(data);
        return new CompoundFile(data);
    }

    /// <exception cref="InvalidDataException">The bytes are not a compound file.</exception>
    public CompoundFile(byte[] data)
    {
        if (!LooksLikeCompoundFile(data)) throw new InvalidDataException("not an OLE compound file");
        var root = RootStorage.Open(new MemoryStream(data, writable: false));
        Root = new Entry(root.EntryInfo.Name, root);
    }

    /// <summary>True when the bytes start with the compound file signature.</summary>
    public static bool LooksLikeCompoundFile(ReadOnlySpan<byte> header) =>
        header.Length >= Magic.Length && header[..Magic.Length].SequenceEqual(Magic);

    public Entry Root { get; }

    /// <summary>The storages and streams directly inside <paramref name="entry"/>; none for a stream.</summary>
    public IEnumerable<Entry> Children(Entry entry)
    {
        if (entry.Storage is not { } storage) yield break;
        foreach (var info in storage.EnumerateEntries()) yield return EntryFor(storage, info);
    }

    /// <summary>The entry called <paramref name="name"/> directly inside <paramref name="entry"/>, or null.</summary>
    public Entry? Find(Entry entry, string name)
    {
        if (entry.Storage is not { } storage || !storage.TryGetEntryInfo(name, out var info)) return null;
        return EntryFor(storage, info);
    }

    private static Entry EntryFor(Storage parent, EntryInfo info)
        => new(info.Name, info.Type == EntryType.Storage ? parent.OpenStorage(info.Name) : null);

    /// <summary>The bytes of the stream called <paramref name="name"/> inside <paramref name="entry"/>;
    /// null when there is no such stream (or the name is a storage).</summary>
    public byte[]? TryReadStream(Entry entry, string name)
    {
        if (Find(entry, name) is not { IsStorage: false } || !entry.Storage!.TryOpenStream(name, out var stream)) return null;
        using (stream)
        {
            using var ms = new MemoryStream((int)Math.Min(stream.Length, int.MaxValue));
            stream.CopyTo(ms);
            return ms.ToArray();
        }
    }

    /// <summary>One storage or stream; only a storage has children.</summary>
    public sealed class Entry
    {
        internal Entry(string name, Storage? storage)
        {
            Name = name;
            Storage = storage;
        }

        public string Name { get; }
        public bool IsStorage => Storage is not null;
        internal Storage? Storage { get; }
    }
}
