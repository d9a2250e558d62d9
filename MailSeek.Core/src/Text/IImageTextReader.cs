namespace MailSeek.Core.Text;

/// <summary>Reads text from image and PDF bytes.</summary>
public interface IImageTextReader
{
    string ReadImage(byte[] data);
    /// <summary>
    /// maxPages limits how much of a PDF is read.
    /// </summary>
    string ReadPdf(byte[] data, int maxPages);
}
