/*
 * Walks the folder tree of one PST or OST file, picks either the folder with the most items or the
 * single message whose nid matches, and prints for each message what each stage of body extraction
 * yields. Every stage sits in its own try block, so an exception in one is printed and the later
 * stages still run. It returns 1 when the root has no subfolders, 2 when the nid is not found, and
 * 0 otherwise.
 */
namespace MailSeek.Cli;

/// <summary>
/// Diagnostic for body extraction on one PST: prints PidTagBody / PidTagHtml for each message
/// of the biggest folder (or for one message by its nid), what the pipeline produces, and when
/// it comes out empty, the tags and the start of the HTML.
/// </summary>
internal static class BodyTestCommand
{
    public static int Run(string path, int count, uint nid = 0)
    {
        using var file = new XstReader.XstFile(path) { ProcessSignedOrEncryptedOnLoad = false };
        var all = new List<XstReader.XstFolder>();
        XstReader.XstFolder? biggest = null;
        // Collects every folder below the root, but not the root itself, and keeps the one with
        // the largest ContentCount. Ties keep the folder seen first.
        void Collect(XstReader.XstFolder folder)
        {
            foreach (var sub in folder.Folders)
            {
                all.Add(sub);
                if (biggest is null || sub.ContentCount > biggest.ContentCount)
                {
                    biggest = sub;
                }
                Collect(sub);
            }
        }
        Collect(file.RootFolder);
        if (biggest is null)
        {
            return 1;
        }
        // with --nid the single message is looked up wherever it lives in the tree
        IEnumerable<XstReader.XstMessage> target;
        if (nid != 0)
        {
            // SelectMany is lazy, so Take(1) stops reading folders at the first match. The folder
            // is kept in the tuple only to print its name.
            var found = all
                .SelectMany(f => from m in f.GetMessages() where m.NidValue == nid select (f, m))
                .Take(1)
                .ToList();
            if (found.Count == 0)
            {
                Console.WriteLine($"nid 0x{nid:X} not found");
                return 2;
            }
            Console.WriteLine($"Folder '{found[0].f.DisplayName}' (message 0x{nid:X})");
            target = found.Select(x => x.m);
        }
        else
        {
            Console.WriteLine($"Folder '{biggest.DisplayName}' ({biggest.ContentCount:N0} items)");
            target = biggest.GetMessages();
        }
        var shown = 0;
        foreach (var msg in target)
        {
            Console.WriteLine($"--- nid=0x{msg.NidValue:X}");
            try { _ = msg.Properties.Items; Console.WriteLine($"  props loaded: {msg.Properties.Items.Count()}"); }
            catch (Exception ex) { Console.WriteLine("  props load ERR: " + ex.GetType().Name + " " + ex.Message); }
            string? text = null;
            try
            {
                text = msg.Properties[XstReader.ElementProperties.PropertyCanonicalName.PidTagBody]?.Value as string;
                Console.WriteLine("  PidTagBody: " + (text is null ? "null" : text.Length + " chars"));
            }
            catch (Exception ex) { Console.WriteLine("  PidTagBody ERR: " + ex.Message); }
            object? html = null;
            try
            {
                html = msg.Properties[XstReader.ElementProperties.PropertyCanonicalName.PidTagHtml]?.Value;
                Console.WriteLine("  PidTagHtml: " + (html is null ? "null" : html is byte[] hb ? "bytes " + hb.Length : html.GetType().Name));
            }
            catch (Exception ex) { Console.WriteLine("  PidTagHtml ERR: " + ex.Message); }
            System.Text.Encoding? enc = null;
            try { enc = msg.Encoding; Console.WriteLine("  Encoding: " + (enc is null ? "null" : enc.WebName)); }
            catch (Exception ex) { Console.WriteLine("  Encoding ERR: " + ex.GetType().Name + " " + ex.Message); }
            // Only HTML stored as bytes is decoded, using the message's own encoding when it could
            // be read. HTML given as a string is shown only by its type name.
            if (html is byte[] bytes)
            {
                try
                {
                    var decoded = MailSeek.Core.Text.HtmlToText.Decode(bytes, enc);
                    Console.WriteLine($"  decoded: {decoded.Length} chars, '<'={decoded.Count(c => c == '<')}, '>'={decoded.Count(c => c == '>')}");
                    var converted = MailSeek.Core.Text.HtmlToText.Convert(decoded);
                    Console.WriteLine($"  converted: {converted.Length} chars");
                    // The tag list holds up to 40 opening, closing or declaration starts such as
                    // "<div", "</p" or "<!DOCTYPE".
                    if (converted.Length == 0)
                    {
                        var tags = System.Text.RegularExpressions.Regex.Matches(decoded, @"<!?/?[A-Za-z][A-Za-z0-9:\-]*").Select(x => x.Value).Take(40);
                        Console.WriteLine("  tags: " + string.Join(" ", tags));
                        // shape of the page without the words, to compare pages that yield nothing
                        var mask = System.Text.RegularExpressions.Regex.Replace(decoded[..Math.Min(decoded.Length, 400)], "[A-Za-z0-9]", "x");
                        // CR and LF are escaped so the masked head prints on one line.
                        Console.WriteLine("  masked head: " + mask.Replace("\r", "\\r").Replace("\n", "\\n"));
                    }
                }
                catch (Exception ex) { Console.WriteLine("  decode/convert ERR: " + ex.GetType().Name + " " + ex.Message); }
            }
            // and the whole mapper, so the resulting document is visible
            try
            {
                var doc = MailSeek.Core.Stores.XstMessageMapper.Map(msg, "t", "t", "Inbox");
                Console.WriteLine($"  Map(): body={doc.Body.Length} chars, subject={doc.Subject.Length} chars, from={(doc.FromAddress.Length > 0 ? "yes" : "no")}, to={doc.To.Count}");
            }
            catch (Exception ex) { Console.WriteLine("  Map ERR: " + ex.GetType().Name + " " + ex.Message); }
            // The count is checked after a message is printed, so a count of 0 or less still shows
            // one message; with a nid there is only ever one.
            if (++shown >= count)
            {
                break;
            }
        }
        return 0;
    }
}
