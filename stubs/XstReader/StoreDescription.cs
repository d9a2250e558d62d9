// Part of a stand-in for the XstReader library: it reads a JSON description of a store, not real
// .pst/.ost files (see README.md, "stubs/XstReader").
using System.Globalization;
using System.Text.Json;
using XstReader.ElementProperties;

namespace XstReader;

/// <summary>
/// Reads the JSON description of a store (its format is in README.md) into folders and messages.
/// A folder or message without a "nid" is given one in the order the description lists them,
/// stepping over the nids it gives, so an unchanged description reads with the same nids every
/// time.
/// </summary>
internal sealed class StoreDescription
{
    /// <summary>The low five bits of a nid tell what it names, as in a real store.</summary>
    private const uint NidTypeFolder = 0x02, NidTypeMessage = 0x04;

    private static readonly Dictionary<string, PropertyCanonicalName> PropertyNames =
        Enum.GetNames<PropertyCanonicalName>().ToDictionary(n => n, Enum.Parse<PropertyCanonicalName>, StringComparer.Ordinal);

    private readonly HashSet<uint> _given = new();
    private uint _nextFolder = 1, _nextMessage = 1;

    public static XstFolder Load(string path)
    {
        // A real data file is told by its first bytes, before reading gigabytes of it as text.
        using (var stream = File.OpenRead(path))
        {
            var head = new byte[4];
            if (stream.ReadAtLeast(head, 4, throwOnEndOfStream: false) == 4 && head.AsSpan().SequenceEqual("!BDN"u8))
                throw NotADescription(path, "it starts with \"!BDN\", as real Outlook data files do");
        }
        var text = File.ReadAllText(path);
        JsonDocument document;
        try { document = JsonDocument.Parse(text); }
        catch (JsonException ex) { throw NotADescription(path, "it is not JSON: " + ex.Message.TrimEnd('.')); }
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("root", out var root) || root.ValueKind != JsonValueKind.Object)
                throw NotADescription(path, "it has no \"root\" folder object");
            var description = new StoreDescription();
            description.Reserve(root, "root");
            return description.Folder(root, "root");
        }
    }

    private static InvalidDataException NotADescription(string path, string why)
        => new($"'{path}' cannot be opened: this stand-in for XstReader reads only the JSON description " +
            $"of a store (see README.md), not real .pst/.ost files, and {why}.");

    private static InvalidDataException Bad(string where, string what) => new($"store description, {where}: {what}");

    /// <summary>Collects the nids the description gives, checking each is a nonzero uint given once.</summary>
    private void Reserve(JsonElement folder, string where)
    {
        Given(folder, where);
        foreach (var message in Items(folder, "messages", where)) Given(message, where + ", a message");
        foreach (var sub in Items(folder, "folders", where)) Reserve(sub, where + "\\" + Label(sub));
    }

    private void Given(JsonElement e, string where)
    {
        if (e.ValueKind != JsonValueKind.Object) throw Bad(where, "folders and messages must be JSON objects");
        if (!e.TryGetProperty("nid", out var n)) return;
        if (!n.TryGetUInt32(out var nid) || nid == 0) throw Bad(where, "\"nid\" must be a whole number from 1 to 4294967295");
        if (!_given.Add(nid)) throw Bad(where, $"nid 0x{nid:X} is given twice");
    }

    private uint Nid(JsonElement e, uint type, ref uint next)
    {
        if (e.TryGetProperty("nid", out var n)) return n.GetUInt32();
        uint nid;
        // A real store reads every nid from the file. Here a missing one is built from a counter
        // shifted past the five type bits, with folders and messages counted separately. The first
        // message without a nid gets (1 << 5) | 0x04 = 0x24, and the next one 0x44. If the
        // description itself gave 0x24, the loop skips on to 0x44. This works only because
        // `Reserve` has collected every given nid in the tree before `Folder` starts.
        do nid = (next++ << 5) | type; while (_given.Contains(nid));
        return nid;
    }

    private XstFolder Folder(JsonElement e, string where)
    {
        var nid = Nid(e, NidTypeFolder, ref _nextFolder);
        var messages = Items(e, "messages", where).Select((m, i) => Message(m, $"{where}, message {i + 1}")).ToList();
        var folders = Items(e, "folders", where).Select(f => Folder(f, where + "\\" + Label(f))).ToList();
        var count = e.TryGetProperty("contentCount", out var c) ? Int(c, where + ", contentCount") : messages.Count;
        return new XstFolder(Str(e, "name", where) ?? "", nid, count, folders, messages);
    }

    private XstMessage Message(JsonElement e, string where)
    {
        var nid = Nid(e, NidTypeMessage, ref _nextMessage);
        where += $" (nid 0x{nid:X})";
        var properties = new Dictionary<ushort, XstProperty>();
        if (e.TryGetProperty("properties", out var props))
        {
            if (props.ValueKind != JsonValueKind.Object) throw Bad(where, "\"properties\" must be an object");
            foreach (var p in props.EnumerateObject())
            {
                if (!PropertyNames.TryGetValue(p.Name, out var name))
                    throw Bad(where, $"unknown property \"{p.Name}\" (the names are those of PropertyCanonicalName)");
                // PR_BODY and PidTagBody, say, are one property.
                if (!properties.TryAdd((ushort)name, new XstProperty(Value(p.Value, name, $"{where}, {p.Name}"))))
                    throw Bad(where, $"property {p.Name} is given twice, under two of its names");
            }
        }
        var recipients = Items(e, "recipients", where).Select((r, i) => Recipient(r, $"{where}, recipient {i + 1}")).ToList();
        var attachments = Items(e, "attachments", where).Select((a, i) => Attachment(a, $"{where}, attachment {i + 1}")).ToList();
        return new XstMessage(nid, new XstPropertySet(properties), recipients, attachments);
    }

    /// <summary>A property's value in the form its MAPI type asks for.</summary>
    private static object Value(JsonElement v, PropertyCanonicalName name, string where) => PropertyTypes.Of(name) switch
    {
        PropertyType.Integer32 => Int(v, where),
        PropertyType.Binary => Hex(v, where),
        PropertyType.Time => v.ValueKind == JsonValueKind.String && DateTime.TryParse(v.GetString(),
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time)
            ? time : throw Bad(where, "must be an ISO-8601 time such as \"2024-05-01T09:30:00Z\""),
        _ => v.ValueKind == JsonValueKind.String ? v.GetString()! : throw Bad(where, "must be a string"),
    };

    private static XstRecipient Recipient(JsonElement e, string where)
    {
        if (e.ValueKind != JsonValueKind.Object) throw Bad(where, "must be an object");
        var type = Str(e, "type", where) ?? "To";
        if (!Enum.TryParse<RecipientType>(type, ignoreCase: true, out var recipientType) || !Enum.IsDefined(recipientType))
            throw Bad(where, "\"type\" must be To, Cc or Bcc");
        return new XstRecipient(Str(e, "name", where), Str(e, "address", where), recipientType,
            Bool(e, "generatedFromMessageProperties", where));
    }

    private static XstAttachment Attachment(JsonElement e, string where)
    {
        if (e.ValueKind != JsonValueKind.Object) throw Bad(where, "must be an object");
        var content = e.TryGetProperty("content", out var c) ? Hex(c, where + ", content") : [];
        var size = e.TryGetProperty("size", out var s) ? Int(s, where + ", size") : content.Length;
        return new XstAttachment(Str(e, "fileName", where), Str(e, "displayName", where),
            Str(e, "description", where), content, size, Bool(e, "embeddedMessage", where), Bool(e, "hidden", where));
    }

    private static string Label(JsonElement folder)
        => folder.ValueKind == JsonValueKind.Object && folder.TryGetProperty("name", out var n) ? n.ToString() : "";

    private static IEnumerable<JsonElement> Items(JsonElement e, string key, string where)
    {
        if (!e.TryGetProperty(key, out var items)) return [];
        return items.ValueKind == JsonValueKind.Array ? items.EnumerateArray() : throw Bad(where, $"\"{key}\" must be an array");
    }

    private static string? Str(JsonElement e, string key, string where)
    {
        if (!e.TryGetProperty(key, out var v)) return null;
        return v.ValueKind == JsonValueKind.String ? v.GetString() : throw Bad(where, $"\"{key}\" must be a string");
    }

    private static bool Bool(JsonElement e, string key, string where)
    {
        if (!e.TryGetProperty(key, out var v)) return false;
        return v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : throw Bad(where, $"\"{key}\" must be true or false");
    }

    private static int Int(JsonElement v, string where)
        => v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : throw Bad(where, "must be a whole number (32-bit)");

    private static byte[] Hex(JsonElement v, string where)
    {
        try
        {
            if (v.ValueKind == JsonValueKind.String) return Convert.FromHexString(v.GetString()!);
        }
        catch (FormatException) { }
        throw Bad(where, "must be a string of hex digits, two to a byte");
    }
}
