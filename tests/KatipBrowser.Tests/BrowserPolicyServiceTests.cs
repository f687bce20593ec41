using KatipBrowser.Services;

namespace KatipBrowser.Tests;

public class BrowserPolicyServiceTests
{
    private sealed class MemoryPolicyStore : IBrowserPolicyStore
    {
        public readonly Dictionary<string, Dictionary<string, string>> Keys = new();

        public IReadOnlyDictionary<string, string> Read(string path)
            => Keys.TryGetValue(path, out var values) ? new Dictionary<string, string>(values) : new Dictionary<string, string>();

        public void Write(string path, string name, string value)
        {
            if (!Keys.TryGetValue(path, out var values)) Keys[path] = values = new();
            values.Add(name, value);
        }
    }

    private static readonly string ChromeKey = BrowserPolicyService.Policies[0].Key;
    private static readonly string EdgeKey = BrowserPolicyService.Policies[1].Key;

    [Fact]
    public async Task Apply_blocks_isgkatip_in_all_three_browsers()
    {
        var store = new MemoryPolicyStore();

        var result = await new BrowserPolicyService(store, () => Task.FromResult(0)).ApplyAsync(elevated: true);

        Assert.True(result.BlockPolicySucceeded);
        Assert.Equal(3, result.AddedValueCount);
        Assert.Null(result.ErrorMessage);
        Assert.Equal("*://isgkatip.csgb.gov.tr/*", store.Read(BrowserPolicyService.Policies[2].Key)["1"]);
    }

    [Fact]
    public async Task Apply_uses_first_free_slot_and_does_not_write_a_present_value_twice()
    {
        var store = new MemoryPolicyStore();
        store.Keys[ChromeKey] = new() { ["1"] = "example.com", ["2"] = "example.org", ["4"] = "example.net" };
        store.Keys[EdgeKey] = new() { ["7"] = "ISGKATIP.csgb.gov.tr" };

        var result = await new BrowserPolicyService(store, () => Task.FromResult(0)).ApplyAsync(elevated: true);

        Assert.Equal("isgkatip.csgb.gov.tr", store.Keys[ChromeKey]["3"]);
        Assert.Single(store.Keys[EdgeKey]);
        Assert.Equal(2, result.AddedValueCount);
        Assert.True(result.BlockPolicySucceeded);
    }

    [Fact]
    public async Task Apply_without_elevation_writes_nothing()
    {
        var store = new MemoryPolicyStore();
        var refreshed = false;

        var result = await new BrowserPolicyService(store, () => { refreshed = true; return Task.FromResult(0); }).ApplyAsync(elevated: false);

        Assert.Empty(store.Keys);
        Assert.False(refreshed);
        Assert.False(result.BlockPolicySucceeded);
        Assert.Equal("Yönetici yetkisi bulunmuyor.", result.ErrorMessage);
    }

    [Fact]
    public async Task Apply_reports_a_failed_policy_refresh()
    {
        var exitCode = await new BrowserPolicyService(new MemoryPolicyStore(), () => Task.FromResult(1)).ApplyAsync(elevated: true);
        var timedOut = await new BrowserPolicyService(new MemoryPolicyStore(), () => throw new TimeoutException("60 saniye")).ApplyAsync(elevated: true);

        Assert.False(exitCode.BlockPolicySucceeded);
        Assert.Equal(1, exitCode.PolicyRefreshExitCode);
        Assert.Contains("gpupdate çıkış kodu: 1", exitCode.ErrorMessage);
        Assert.False(timedOut.PolicyRefreshSucceeded);
        Assert.Contains("gpupdate: 60 saniye", timedOut.ErrorMessage);
        Assert.True(timedOut.ChromePolicyPresent);
    }
}
