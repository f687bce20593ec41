using KatipBrowser.Models;
using KatipBrowser.Services;

namespace KatipBrowser.Tests;

[Collection("KatipServers")]
public class SyncServiceTests(KatipServersFixture servers)
{
    [Fact]
    public async Task A_sync_with_a_known_token_runs_all_three_modules()
    {
        var (api, user) = await KatipServersFixture.SignInAsync();

        var results = await new SyncService(api).SyncAsync(new SyncRequest { Token = KatipServersFixture.KatipToken, CompanyId = user.CompanyId, BranchId = 1 });

        Assert.Equal(3, results.Count);
        Assert.All(results, r => Assert.True(r.IsSuccess, r.ErrorMessage));
    }

    [Fact]
    public async Task With_an_unknown_token_the_contract_syncs_fail_and_the_customer_sync_still_runs()
    {
        var (api, user) = await KatipServersFixture.SignInAsync();

        var results = await new SyncService(api).SyncAsync(new SyncRequest { Token = "bilinmeyen", CompanyId = user.CompanyId, BranchId = 2 });

        Assert.Equal(new[] { false, false, true }, results.Select(r => r.IsSuccess));
        Assert.NotNull(results[0].ErrorMessage);
    }

    [Fact]
    public async Task Start_syncs_the_branch_at_once()
    {
        var (api, user) = await KatipServersFixture.SignInAsync();
        using var sync = new SyncService(api);

        sync.Start(new SyncRequest { Token = KatipServersFixture.KatipToken, CompanyId = user.CompanyId, BranchId = 3 });

        await KatipServersFixture.Eventually(() =>
        {
            lock (servers.State.Gate) return servers.State.Syncs.Count(s => s.BranchId == 3) == 3;
        });
    }

    [Fact]
    public async Task A_periodic_sync_that_fails_is_logged()
    {
        var (api, user) = await KatipServersFixture.SignInAsync();
        var logged = new System.Collections.Concurrent.ConcurrentQueue<string>();
        using var sync = new SyncService(api, logged.Enqueue);

        sync.Start(new SyncRequest { Token = "bilinmeyen", CompanyId = user.CompanyId, BranchId = 2 });

        await KatipServersFixture.Eventually(() => logged.Count == 2);
        Assert.All(logged, line => Assert.Contains("Sözleşmeleri", line));
    }
}
