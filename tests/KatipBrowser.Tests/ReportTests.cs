using KatipBrowser.Models;
using KatipBrowser.Services;

namespace KatipBrowser.Tests;

[Collection("KatipServers")]
public class ReportTests(KatipServersFixture servers)
{
    private static readonly BrowserPolicyResult Policy = new() { IsElevated = true, ChromePolicyPresent = true, AddedValueCount = 1 };

    private static string NewOutbox() => Path.Combine(TestFolders.Root, "outbox-" + Guid.NewGuid().ToString("N"));

    private bool PortalHasReport(Guid deviceId)
    {
        lock (servers.State.Gate) return servers.State.UserInfoReports.Any(r => r.UserId == 1 && (string?)r.Report["deviceId"] == deviceId.ToString());
    }

    [Fact]
    public async Task The_user_and_device_report_reaches_the_portal_and_leaves_the_outbox_empty()
    {
        var (api, user) = await KatipServersFixture.SignInAsync();
        var deviceId = Guid.NewGuid();
        var outbox = NewOutbox();
        using var reporter = new BrowserUserInfoReporter(api, outbox, () => deviceId, () => "1.4.0");

        await reporter.RecordLoginAsync(user.Id, Policy);

        await KatipServersFixture.Eventually(() => PortalHasReport(deviceId));
        await KatipServersFixture.Eventually(() => Directory.GetFiles(Path.Combine(outbox, "1"), "*.json").Length == 0);
    }

    [Fact]
    public async Task A_refused_report_stays_queued_and_a_later_flush_sends_it()
    {
        var api = new ApiService();
        api.SetAuthToken("portalin-vermedigi-token");
        api.SetAuditUser(1);
        var deviceId = Guid.NewGuid();
        var outbox = NewOutbox();
        using var reporter = new BrowserUserInfoReporter(api, outbox, () => deviceId, () => "1.4.0");

        await reporter.RecordLoginAsync(1, Policy);
        await KatipServersFixture.Eventually(() => reporter.StatusMessage.Contains("gönderilmeyi bekliyor"));
        Assert.Single(Directory.GetFiles(Path.Combine(outbox, "1"), "*.json"));

        await api.LoginAsync(new LoginRequest { UserName = "admin", Password = "Admin123!", TurnstileToken = "turnstile-token" });
        await KatipServersFixture.Eventually(async () =>
        {
            await reporter.FlushAsync();
            return PortalHasReport(deviceId);
        });
        Assert.Empty(Directory.GetFiles(Path.Combine(outbox, "1"), "*.json"));
    }

    [Fact]
    public async Task An_assignment_record_reaches_the_portal()
    {
        var (api, user) = await KatipServersFixture.SignInAsync();
        using var queue = new AssignmentLogQueue(api, NewOutbox());

        await queue.RecordAsync(new AssignmentObservation { ContractId = 5551, InstanceId = 5550, BranchId = 1, Status = "Started" }, user.Id);

        await KatipServersFixture.Eventually(() =>
        {
            lock (servers.State.Gate) return servers.State.AssignmentLogs.Any(r => (long?)r.Record["contractId"] == 5551 && (int?)r.Record["branchId"] == 1);
        });
        await KatipServersFixture.Eventually(() => queue.StatusMessage == "Sözleşme kayıtları sunucuya kaydedildi.");
    }

    [Fact]
    public async Task An_assignment_record_without_a_branch_is_refused()
    {
        var (api, user) = await KatipServersFixture.SignInAsync();
        var outbox = NewOutbox();
        using var queue = new AssignmentLogQueue(api, outbox);

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            queue.RecordAsync(new AssignmentObservation { ContractId = 5561, InstanceId = 5560, Status = "Started" }, user.Id));

        Assert.False(Directory.Exists(outbox));
    }
}
