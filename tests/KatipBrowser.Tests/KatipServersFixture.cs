using KatipBrowser.Models;
using KatipBrowser.Services;
using KatipServers;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace KatipBrowser.Tests;

/// <summary>Starts the stand-in servers on a free loopback port and points the program's two settings at them.</summary>
public sealed class KatipServersFixture : IAsyncLifetime
{
    public const string KatipToken = "merkez-katip-token-2026";
    private WebApplication _app = null!;

    public StubState State => _app.Services.GetRequiredService<StubState>();

    public async Task InitializeAsync()
    {
        _app = StubServer.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        var url = _app.Urls.First();
        Environment.SetEnvironmentVariable("KATIPBROWSER_PORTAL_URL", url);
        Environment.SetEnvironmentVariable("KATIPBROWSER_ISGKATIP_URL", url + "/be");
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>Signs in as MainWindow does after the login screen: portal login, then the audit user.</summary>
    public static async Task<(ApiService Api, UserInfo User)> SignInAsync(string userName = "admin", string password = "Admin123!")
    {
        var api = new ApiService();
        var login = await api.LoginAsync(new LoginRequest { UserName = userName, Password = password, TurnstileToken = "turnstile-token" });
        api.SetAuditUser(login!.User!.Id);
        return (api, login.User);
    }

    public static async Task Eventually(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 100 && !await condition(); i++) await Task.Delay(50);
        Assert.True(await condition());
    }

    public static Task Eventually(Func<bool> condition) => Eventually(() => Task.FromResult(condition()));
}

[CollectionDefinition("KatipServers")]
public class KatipServersCollection : ICollectionFixture<KatipServersFixture>
{
}
