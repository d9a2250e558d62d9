// Part of a stand-in for the XstReader library: it reads a JSON description of a store, not real
// .pst/.ost files (see README.md, "stubs/XstReader").
using XstReader.ElementProperties;

namespace XstReader;

/// <summary>A message's recipient table.</summary>
public sealed class XstRecipientSet
{
    internal XstRecipientSet(IReadOnlyList<XstRecipient> items) => Items = items;

    public IEnumerable<XstRecipient> Items { get; }
}

public sealed class XstRecipient
{
    internal XstRecipient(string? displayName, string? address, RecipientType type, bool generated)
    {
        DisplayName = displayName;
        Address = address;
        RecipientType = type;
        IsGeneratedFromMessageProperties = generated;
    }

    public string? DisplayName { get; }
    public string? Address { get; }
    public RecipientType RecipientType { get; }

    /// <summary>True for a row made from the message's own properties rather than read from its
    /// recipient table; such rows repeat the real ones.</summary>
    public bool IsGeneratedFromMessageProperties { get; }
}
