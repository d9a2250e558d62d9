// Part of a stand-in for the XstReader library: it reads a JSON description of a store, not real
// .pst/.ost files (see README.md, "stubs/XstReader").
namespace XstReader.ElementProperties;

/// <summary>A recipient row's PidTagRecipientType, with the values MAPI gives them.</summary>
public enum RecipientType
{
    To = 1,
    Cc = 2,
    Bcc = 3,
}
