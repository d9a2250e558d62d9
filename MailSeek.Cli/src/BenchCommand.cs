using System.Diagnostics;

namespace MailSeek.Cli;

/// <summary>
/// Reads the biggest folder of a PST one message at a time and says where the time goes:
/// enumerating, loading the properties, the body, recipients, attachments and a few other
/// properties, then times the full mapper on the same messages. Single thread, and no
/// index write at the end.
/// </summary>
internal static class BenchCommand
{
    /// <summary>
    /// Returns 1 when the file has no folder below the root.
    /// </summary>
    public static int Run(string path, int count)
    {
        using var file = new XstReader.XstFile(path) { ProcessSignedOrEncryptedOnLoad = false };
        XstReader.XstFolder? biggest = null;
        // Every level is searched, not just the top, and the first folder keeps the place on a tie
        // in ContentCount.
        void walk(XstReader.XstFolder f)
        {
            foreach (var sub in f.Folders)
            {
                if (biggest is null || sub.ContentCount > biggest.ContentCount)
                {
                    biggest = sub;
                }
                walk(sub);
            }
        }
        walk(file.RootFolder);
        if (biggest is null)
        {
            return 1;
        }

        Console.WriteLine($"Folder '{biggest.DisplayName}' ({biggest.ContentCount:N0} items); timing first {count} messages, single thread");

        // each phase timed on its own on the way through the folder; the last line is the
        // full Map() total so a change that slows mapping down is visible in one run
        var stepTimer = new Stopwatch();
        var enumerate = 0d; var loadProps = 0d; var bodyMs = 0d; var recipients = 0d; var attachments = 0d; var otherProps = 0d;
        long chars = 0;
        var n = 0;
        var wall = Stopwatch.StartNew();
        stepTimer.Restart();
        // The enumerator is driven by hand so the time spent in MoveNext itself counts as
        // enumeration.
        var e = biggest.GetMessages().GetEnumerator();
        for (; n < count; n++)
        {
            stepTimer.Restart();
            if (!e.MoveNext())
            {
                break;
            }
            enumerate += stepTimer.Elapsed.TotalMilliseconds;
            var m = e.Current;

            stepTimer.Restart();
            // Reading Items forces all properties to load, so the lookups timed later mostly
            // measure access, not the first read.
            _ = m.Properties.Items;
            loadProps += stepTimer.Elapsed.TotalMilliseconds;

            // plain text first, then HTML turned into text, then the message body
            stepTimer.Restart();
            string body;
            if (m.Properties[XstReader.ElementProperties.PropertyCanonicalName.PidTagBody]?.Value is string b && !string.IsNullOrEmpty(b))
            {
                body = b;
            }
            else
            {
                var h = m.Properties[XstReader.ElementProperties.PropertyCanonicalName.PidTagHtml]?.Value;
                if (h is byte[] hb)
                {
                    body = MailSeek.Core.Text.HtmlToText.Convert(MailSeek.Core.Text.HtmlToText.Decode(hb, null));
                }
                else if (h is string hs)
                {
                    body = MailSeek.Core.Text.HtmlToText.Convert(hs);
                }
                else
                {
                    body = m.Body?.Text ?? "";
                }
            }
            chars += body.Length;
            bodyMs += stepTimer.Elapsed.TotalMilliseconds;

            stepTimer.Restart();
            // Failures are swallowed so one bad message does not end the run; its time still
            // counts.
            try { _ = m.Recipients.Items.Count(); } catch { }
            recipients += stepTimer.Elapsed.TotalMilliseconds;

            stepTimer.Restart();
            if (m.HasAttachments)
            {
                try { _ = m.Attachments.Count(); } catch { }
            }
            attachments += stepTimer.Elapsed.TotalMilliseconds;

            stepTimer.Restart();
            _ = m.Properties[XstReader.ElementProperties.PropertyCanonicalName.PidTagSearchKey]?.Value;
            _ = m.Properties[XstReader.ElementProperties.PropertyCanonicalName.PidTagSentRepresentingSmtpAddress]?.Value;
            _ = m.Properties[XstReader.ElementProperties.PropertyCanonicalName.PidTagSenderSmtpAddress]?.Value;
            _ = m.Properties[XstReader.ElementProperties.PropertyCanonicalName.PidTagEntryId]?.Value;
            _ = m.Properties[XstReader.ElementProperties.PropertyCanonicalName.PidTagMessageSize]?.Value;
            otherProps += stepTimer.Elapsed.TotalMilliseconds;
        }
        // Math.Max keeps an empty or very quick run from dividing by zero; averaging over at least
        // 1 gives 0 chars for no messages.
        Console.WriteLine($"{n} messages in {wall.Elapsed.TotalMilliseconds:N0} ms  ({n / Math.Max(0.001, wall.Elapsed.TotalSeconds):N0} msg/s), {chars / Math.Max(1, n):N0} body chars avg");
        Console.WriteLine($"  enumerate {enumerate:N0} ms | load props {loadProps:N0} ms | body {bodyMs:N0} ms | recipients {recipients:N0} ms | attachments {attachments:N0} ms | other props {otherProps:N0} ms");

        // the real Map() for the same count, so whatever the pipeline does on top of the
        // raw reads shows up too
        wall.Restart();
        int mapped = 0;
        // A fresh enumeration starts from the first message again, so Map() covers the same
        // messages that were timed above.
        foreach (var m in biggest.GetMessages())
        {
            MailSeek.Core.Stores.XstMessageMapper.Map(m, "bench", "bench", "Inbox");
            // The count is checked after mapping, so a count of 0 still maps one message. The loop
            // above maps none in that case.
            if (++mapped >= count)
            {
                break;
            }
        }
        Console.WriteLine($"  full Map(): {mapped} messages in {wall.Elapsed.TotalMilliseconds:N0} ms ({mapped / Math.Max(0.001, wall.Elapsed.TotalSeconds):N0} msg/s)");
        return 0;
    }
}
