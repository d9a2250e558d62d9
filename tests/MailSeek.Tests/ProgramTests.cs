/*
 * Checks that mseek fails with usage text on no command or an unknown one, and how Program.Parse
 * splits arguments into words and options.
 */
using MailSeek.Cli;

namespace MailSeek.Tests;

public class ProgramTests
{
    [Fact]
    public void NoOrUnknownCommandPrintsUsageAndFails()
    {
        var home = TestEnv.NewHome();
        var none = TestEnv.Mseek(home, null);
        Assert.Equal(1, none.Code);
        Assert.Contains("mseek sync", none.Out);
        Assert.Equal(1, TestEnv.Mseek(home, null, "frobnicate").Code);
    }

    [Fact]
    public void OptionsTakeTheNextWordUnlessItIsAnOption()
    {
        // An option followed by another option, or by nothing, gets "". "--port" takes "143", and
        // "extra" stays a word.
        var (words, opts) = Program.Parse(["account", "add", "--host", "h", "--password-stdin", "--port", "143", "extra", "--all"]);
        Assert.Equal(["account", "add", "extra"], words);
        Assert.Equal("h", opts["host"]);
        Assert.Equal("", opts["password-stdin"]);
        Assert.Equal("143", opts["port"]);
        Assert.Equal("", opts["all"]);
    }
}
