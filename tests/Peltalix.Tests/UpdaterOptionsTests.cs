using Peltalix.Updater;
using Xunit;

namespace Peltalix.Tests;

public class UpdaterOptionsTests
{
    [Fact]
    public void Parse_ReadsEveryOptionInAnyLetterCase()
    {
        var options = UpdaterOptions.Parse(new[]
        {
            "--ZIP", @"C:\u\update.zip", "--App", @"C:\Peltalix", "--exe", @"C:\Peltalix\Peltalix.Desktop.exe",
            "--VERSION", "2.1.0", "--pid", "4242"
        });

        Assert.Equal(@"C:\u\update.zip", options.ZipPath);
        Assert.Equal(@"C:\Peltalix", options.AppDirectory);
        Assert.Equal(@"C:\Peltalix\Peltalix.Desktop.exe", options.ExePath);
        Assert.Equal("2.1.0", options.Version);
        Assert.Equal(4242, options.ProcessId);
    }

    [Fact]
    public void Parse_GivesZeroForAPidThatIsNotANumber()
    {
        var options = UpdaterOptions.Parse(new[] { "--pid", "abc", "--zip" });

        Assert.Equal(0, options.ProcessId);
        Assert.Equal(string.Empty, options.ZipPath);
    }
}
