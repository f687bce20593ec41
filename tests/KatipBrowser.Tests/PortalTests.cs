using KatipBrowser.Models;
using KatipBrowser.Services;

namespace KatipBrowser.Tests;

[Collection("KatipServers")]
public class PortalTests
{
    [Fact]
    public async Task Sign_in_gives_the_user_and_later_calls_carry_the_token()
    {
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new ApiService().GetUserBranchesAsync(1));

        var (api, user) = await KatipServersFixture.SignInAsync();

        Assert.Equal(("admin", 1), (user.UserName, user.CompanyId));
        Assert.Equal(1, api.CurrentUserId);
        var access = await api.GetUserBranchesAsync(user.Id);
        Assert.Equal(new[] { 1, 2, 3 }, access!.Branches.Select(b => b.BranchId));
        Assert.False(access.Branches.Single(b => b.BranchId == 3).IsActive);
    }

    [Fact]
    public async Task Sign_in_with_a_wrong_password_fails()
    {
        var api = new ApiService();

        await Assert.ThrowsAsync<HttpRequestException>(() =>
            api.LoginAsync(new LoginRequest { UserName = "admin", Password = "yanlis", TurnstileToken = "turnstile-token" }));
    }

    [Fact]
    public async Task A_branch_credential_is_created_read_back_and_updated()
    {
        var (api, _) = await KatipServersFixture.SignInAsync();

        await api.CreateCredentialAsync(new CredentialRequest { BranchId = 2, KatipUsername = "10000000078", KatipPassword = "ilk" });
        var created = Assert.Single(await api.GetBranchCredentialsAsync(2));
        await api.UpdateCredentialAsync(created.Id, new CredentialRequest { BranchId = 2, KatipUsername = "10000000078", KatipPassword = "yeni" });

        var read = await api.GetCredentialAsync(created.Id);
        Assert.Equal((2, "10000000078", "yeni"), (read!.BranchId, read.KatipUsername, read.KatipPassword));
    }

    [Fact]
    public async Task A_backup_code_marked_used_leaves_the_unused_list()
    {
        var (api, _) = await KatipServersFixture.SignInAsync();
        var unused = await api.GetUnusedBackupCodesAsync(1);
        Assert.All(unused, c => Assert.False(c.IsUsed));

        await api.MarkBackupCodeUsedAsync(unused[0].Id);

        Assert.DoesNotContain(await api.GetUnusedBackupCodesAsync(1), c => c.Id == unused[0].Id);
        var marked = (await api.GetBranchBackupCodesAsync(1)).Single(c => c.Id == unused[0].Id);
        Assert.True(marked.IsUsed);
        Assert.NotNull(marked.UsedAt);
    }

    [Fact]
    public async Task A_session_saved_to_the_portal_loads_back_and_is_seen_to_exist()
    {
        var (api, _) = await KatipServersFixture.SignInAsync();
        var sessions = new SessionService();
        Assert.Null(await sessions.LoadFromApiAsync(3, api));
        Assert.False((await api.CheckBranchSessionExistsAsync(3))!.Exists);

        await sessions.SaveToApiAsync(new BranchSession
        {
            BranchId = 3,
            KatipToken = "gebze-token",
            Cookies = { new SessionCookie { Name = "TURKIYESESSIONID", Value = "x1", Domain = ".turkiye.gov.tr", Secure = true } }
        }, api);

        var loaded = await sessions.LoadFromApiAsync(3, api);
        Assert.Equal("gebze-token", loaded!.KatipToken);
        Assert.Equal(("TURKIYESESSIONID", "x1", ".turkiye.gov.tr", true), Assert.Single(loaded.Cookies) is var c ? (c.Name, c.Value, c.Domain, c.Secure) : default);
        var exists = await api.CheckBranchSessionExistsAsync(3);
        Assert.True(exists!.Exists && exists.HasKatipToken);
    }

    [Fact]
    public async Task The_katip_token_is_created_first_and_updated_after()
    {
        var (api, _) = await KatipServersFixture.SignInAsync();
        Assert.Null(await api.GetBranchKatipTokenAsync(2));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new ApiService().SaveOrUpdateKatipTokenAsync(2, "ilk-token"));

        await api.SaveOrUpdateKatipTokenAsync(2, "ilk-token");
        var created = await api.GetBranchKatipTokenAsync(2);
        await api.SaveOrUpdateKatipTokenAsync(2, "ikinci-token");
        var updated = await api.GetBranchKatipTokenAsync(2);

        Assert.Equal("ilk-token", created!.Token);
        Assert.Equal((created.Id, "ikinci-token", true), (updated!.Id, updated.Token, updated.IsActive));
    }
}
