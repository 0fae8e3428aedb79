/*
 * Checks that UpdaterOptions.Parse tolerates bad input instead of throwing.
 */
using Peltalix.Updater;
using Xunit;

namespace Peltalix.Tests;

public class UpdaterOptionsTests
{
    [Fact]
    public void Parse_GivesZeroForAPidThatIsNotANumber()
    {
        // The "abc" pid is not a number, and "--zip" has no value after it; both fall back to
        // defaults.
        var options = UpdaterOptions.Parse(new[] { "--pid", "abc", "--zip" });

        Assert.Equal(0, options.ProcessId);
        Assert.Equal(string.Empty, options.ZipPath);
    }
}
