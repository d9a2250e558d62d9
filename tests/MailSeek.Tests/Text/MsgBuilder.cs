using System.Buffers.Binary;
using System.Text;
using OpenMcdf;

namespace MailSeek.Tests.Text;

/// <summary>
/// Builds Outlook .msg files (and other OLE compound files) for tests. A property's MAPI type
/// follows its value: string 001F, byte[] 0102, int 0003, bool 000B, DateTime 0040, and a nested
/// property dictionary is an embedded message (000D storage).
/// </summary>
public static class MsgBuilder
{
    public static byte[] Build(Dictionary<ushort, object> props,
        IEnumerable<Dictionary<ushort, object>>? recipients = null,
        IEnumerable<Dictionary<ushort, object>>? attachments = null)
    {
        using var ms = new MemoryStream();
        using (var root = RootStorage.Create(ms, OpenMcdf.Version.V3, StorageModeFlags.LeaveOpen))
        {
            // The message's own property stream has a 32-byte header, recipients' and attachments' 8.
            Write(root, props, 32);
            int n = 0;
            foreach (var r in recipients ?? []) Write(root.CreateStorage($"__recip_version1.0_#{n++:X8}"), r, 8);
            n = 0;
            foreach (var a in attachments ?? []) Write(root.CreateStorage($"__attach_version1.0_#{n++:X8}"), a, 8);
        }
        return ms.ToArray();
    }

    /// <summary>A compound file holding the given streams in its root.</summary>
    public static byte[] Compound(params (string Name, byte[] Data)[] streams)
    {
        using var ms = new MemoryStream();
        using (var root = RootStorage.Create(ms, OpenMcdf.Version.V3, StorageModeFlags.LeaveOpen))
            foreach (var (name, data) in streams)
                using (var s = root.CreateStream(name)) s.Write(data);
        return ms.ToArray();
    }

    private static void Write(Storage storage, Dictionary<ushort, object> props, int headerBytes)
    {
        var fixedProps = new MemoryStream();
        fixedProps.Write(new byte[headerBytes]);
        foreach (var (id, value) in props)
        {
            if (value is Dictionary<ushort, object> embedded)
            {
                Write(storage.CreateStorage($"__substg1.0_{id:X4}000D"), embedded, 24);
                continue;
            }
            (ushort type, byte[]? data, ulong inline) = value switch
            {
                string s => ((ushort)0x001F, Encoding.Unicode.GetBytes(s), 0UL),
                byte[] b => ((ushort)0x0102, b, 0UL),
                int i => ((ushort)0x0003, null, (ulong)(uint)i),
                bool f => ((ushort)0x000B, null, f ? 1UL : 0UL),
                DateTime t => ((ushort)0x0040, null, (ulong)t.ToFileTimeUtc()),
                _ => throw new ArgumentException("unsupported property value " + value.GetType()),
            };
            if (data is not null)
            {
                using var s = storage.CreateStream($"__substg1.0_{id:X4}{type:X4}");
                s.Write(data);
                continue;
            }
            var entry = new byte[16];
            BinaryPrimitives.WriteUInt32LittleEndian(entry, (uint)id << 16 | type);
            BinaryPrimitives.WriteUInt64LittleEndian(entry.AsSpan(8), inline);
            fixedProps.Write(entry);
        }
        using var p = storage.CreateStream("__properties_version1.0");
        p.Write(fixedProps.ToArray());
    }
}
