/*
 * Checks that update versions are compared part by part as numbers. It also checks that the
 * argument list built for the updater parses back into the same values.
 */
using Peltalix.Desktop.Services;
using Peltalix.Updater;
using Xunit;

namespace Peltalix.Tests;

public class UpdateServiceTests
{
    [Theory]
    [InlineData("1.10.0", "1.9.5", true)]
    [InlineData("v2.1", "2.1.0.0", false)]
    [InlineData("2.1.1-beta", "2.1.0", true)]
    [InlineData("latest", "1.0.0", false)]
    public void IsNewerVersion_ComparesVersionPartsAsNumbers(string candidate, string current, bool expected)
    {
        Assert.Equal(expected, UpdateService.IsNewerVersion(candidate, current));
    }

    [Fact]
    public void UpdaterArguments_AreReadBackByTheUpdater()
    {
        // The zip path contains a space, so each value has to survive the round trip intact.
        var arguments = UpdateService.BuildUpdaterArguments(@"C:\Temp\Peltalix 2.zip", @"C:\Program Files\Peltalix", @"C:\Program Files\Peltalix\Peltalix.Desktop.exe", "2.0.1", 5120);

        var options = UpdaterOptions.Parse(arguments.ToArray());

        Assert.Equal(@"C:\Temp\Peltalix 2.zip", options.ZipPath);
        Assert.Equal(@"C:\Program Files\Peltalix", options.AppDirectory);
        Assert.Equal(@"C:\Program Files\Peltalix\Peltalix.Desktop.exe", options.ExePath);
        Assert.Equal("2.0.1", options.Version);
        Assert.Equal(5120, options.ProcessId);
    }
}
