using KatipBrowser.Models;
using KatipBrowser.Services;

namespace KatipBrowser.Tests;

public class SessionServiceTests
{
    [Fact]
    public async Task A_session_saved_to_file_loads_back_with_its_cookies_and_token()
    {
        var sessions = new SessionService();
        Assert.False(sessions.HasSavedSession(801));

        await sessions.SaveToFileAsync(new BranchSession
        {
            BranchId = 801,
            KatipToken = "katip-token",
            SavedAt = new DateTime(2026, 12, 1, 9, 30, 0),
            Cookies = { new SessionCookie { Name = "JSESSIONID", Value = "abc", Domain = "isgkatip.csgb.gov.tr", HttpOnly = true, Secure = true } }
        });

        Assert.True(sessions.HasSavedSession(801));
        var loaded = await sessions.LoadFromFileAsync(801);
        Assert.NotNull(loaded);
        Assert.Equal("katip-token", loaded.KatipToken);
        Assert.Equal(new DateTime(2026, 12, 1, 9, 30, 0), loaded.SavedAt);
        var cookie = Assert.Single(loaded.Cookies);
        Assert.Equal(("JSESSIONID", "abc", "isgkatip.csgb.gov.tr", true, true), (cookie.Name, cookie.Value, cookie.Domain, cookie.HttpOnly, cookie.Secure));
    }

    [Fact]
    public async Task A_missing_or_unreadable_session_file_loads_as_no_session()
    {
        var sessions = new SessionService();
        Assert.Null(await sessions.LoadFromFileAsync(802));

        await File.WriteAllTextAsync(Path.Combine(ConfigService.GetCachePath(803), "session.json"), "{ bozuk");

        Assert.Null(await sessions.LoadFromFileAsync(803));
    }
}
