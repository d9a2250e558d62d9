/*
 * Runs the mseek diagnostic commands props, bench and bodytest over a sample store written to
 * disk, and checks their exit codes and printed text. Run gives each call a fresh home and places
 * the store path straight after the command word.
 */
using System.Text.RegularExpressions;

namespace MailSeek.Tests.Outlook;

public class XstCommandTests
{
    /// <summary>
    /// args[0] is the command; the path goes second, then the remaining arguments. The third part
    /// of Mseek's result is dropped.
    /// </summary>
    static (int Code, string Out) Run(string path, params string[] args)
    {
        var (code, output, _) = TestEnv.Mseek(TestEnv.NewHome(), null, [args[0], path, .. args[1..]]);
        return (code, output);
    }

    [Fact]
    public void PropsDumpsTheFirstMessagesOfTheBiggestFolder()
    {
        var (code, output) = Run(XstStore.Write(XstStore.Sample()), "props", "--count", "2");
        Assert.Equal(0, code);
        Assert.StartsWith("Folder 'Inbox' (3 items)", output);
        // "--count 2" limits the dump to the first two of Inbox's three messages, in nid order.
        Assert.Equal(["0x24", "0x44"], Regex.Matches(output, "--- message nid=(\\w+)").Select(m => m.Groups[1].Value));
        // A string property prints its length in brackets and only its first few characters,
        // masking the rest. A binary one prints its byte count and leading hex.
        Assert.Contains("  SenderSmtp   str[17] ali**********\n", output);
        Assert.Contains("  Html         bin[34] 3C703E", output);
        Assert.Contains("  Recipients   2  HasAttach=True  IsRead=True\n", output);
    }

    [Fact]
    public void BenchTimesTheFirstMessagesAndTheMapper()
    {
        var (code, output) = Run(XstStore.Write(XstStore.Sample()), "bench", "--count", "3");
        Assert.Equal(0, code);
        Assert.StartsWith("Folder 'Inbox' (3 items); timing first 3 messages, single thread\n3 messages in ", output);
        Assert.Contains("  full Map(): 3 messages in ", output);
    }

    [Fact]
    public void BodytestShowsHowEachBodyIsRead()
    {
        var path = XstStore.Write(XstStore.Sample());
        var (code, output) = Run(path, "bodytest");
        Assert.Equal(0, code);
        Assert.StartsWith("Folder 'Inbox' (3 items)\n--- nid=0x24\n", output);
        // Each body source is reported separately: the plain body's length, the HTML's byte count,
        // and the text converted from it.
        Assert.Contains("  PidTagBody: 38 chars\n", output);
        Assert.Contains("  PidTagHtml: bytes 34\n", output);
        Assert.Contains("  converted: 20 chars\n", output);
        // The compressed RTF body comes through the mapper as "hello world".
        Assert.EndsWith("  Map(): body=11 chars, subject=10 chars, from=no, to=0\n", output);

        // --nid finds a message outside the biggest folder, in hex or decimal.
        foreach (var nid in new[] { "0x84", "132" })
            Assert.StartsWith("Folder 'Projects' (message 0x84)\n--- nid=0x84\n", Run(path, "bodytest", "--nid", nid).Out);
        // A nid that matches no message exits with 2, unlike the 1 returned for a store with no
        // folder or a missing file argument.
        Assert.Equal((2, "nid 0x7 not found\n"), Run(path, "bodytest", "--nid", "7"));
    }

    [Fact]
    public void AStoreWithNoFolderOrNoFileEndsWithExitCode1()
    {
        // Valid JSON with a root and no folders gives the commands no folder to pick.
        var path = Path.Combine(TestEnv.TempDir("pst"), "empty.pst");
        File.WriteAllText(path, """{ "root": { "name": "root" } }""");
        foreach (var command in new[] { "props", "bench", "bodytest" })
        {
            Assert.Equal(1, Run(path, command).Code);
            // Without a file argument, every command prints a usage text that includes the
            // bodytest line.
            var (code, output, _) = TestEnv.Mseek(TestEnv.NewHome(), null, command);
            Assert.Equal(1, code);
            Assert.Contains("mseek bodytest <file>", output);
        }
    }
}
