using KatipBrowser.Services;

namespace KatipBrowser.Tests;

public class RequiredUpdateServiceTests
{
    [Fact]
    public async Task A_copy_that_is_not_installed_goes_on()
    {
        Velopack.VelopackApp.Build().Run();
        var reports = new List<string>();

        Assert.True(await RequiredUpdateService.EnsureCurrentAsync(reports.Add));
        Assert.Empty(reports);
    }
}
