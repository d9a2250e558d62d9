namespace MailSeek.Core.Models;

public readonly record struct Party(string Name, string Address)
{
    /// <summary>Display form: "Name <address>" when both exist, otherwise whichever is present.</summary>
    public override string ToString()
    {
        var hasAddress = !string.IsNullOrEmpty(Address);
        var hasName = !string.IsNullOrEmpty(Name);

        // With no address the name is returned as is, which may itself be empty or null.
        if (!hasAddress)
        {
            return Name;
        }

        // A name that only repeats the address, ignoring case, is dropped so the address is not
        // shown twice.
        return hasName && !string.Equals(Name, Address, StringComparison.OrdinalIgnoreCase)
            ? $"{Name} <{Address}>"
            : Address;
    }
}
