using System.Text;

namespace MailSeek.Core.Text;

/// <summary>The legacy code pages .NET leaves out unless their provider is asked.</summary>
public static class EncodingSetup
{
    /// <summary>Windows-1252, the code page of most 8-bit text in Office files.</summary>
    public static readonly Encoding Windows1252 = CodePagesEncodingProvider.Instance.GetEncoding(1252)!;
}
