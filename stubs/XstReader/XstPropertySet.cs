// Part of a stand-in for the XstReader library: it reads a JSON description of a store, not real
// .pst/.ost files (see README.md, "stubs/XstReader").
using System.Diagnostics.CodeAnalysis;
using XstReader.ElementProperties;

namespace XstReader;

/// <summary>One property value: a string, byte[], DateTime (UTC) or int, by its MAPI type.</summary>
public sealed class XstProperty
{
    internal XstProperty(object value) => Value = value;

    public object? Value { get; }
}

/// <summary>
/// A message's properties by id. The description is read whole when the file opens, so every
/// property is loaded from the start and <see cref="Items"/> forces nothing.
/// </summary>
public sealed class XstPropertySet
{
    private readonly Dictionary<ushort, XstProperty> _byId;

    internal XstPropertySet(Dictionary<ushort, XstProperty> byId) => _byId = byId;

    public IEnumerable<XstProperty> Items => _byId.Values;

    /// <summary>The property, or null when the message does not carry it.</summary>
    public XstProperty? this[PropertyCanonicalName name] => _byId.GetValueOrDefault((ushort)name);

    public bool TryGetLoaded(PropertyCanonicalName name, [MaybeNullWhen(false)] out XstProperty property)
        => _byId.TryGetValue((ushort)name, out property);

    /// <summary>The same lookup by a raw property id.</summary>
    public bool TryGetLoaded(ushort id, [MaybeNullWhen(false)] out XstProperty property)
        => _byId.TryGetValue(id, out property);
}
