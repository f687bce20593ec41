using KatipBrowser.Services;

namespace KatipBrowser.Tests;

public class TurnstileServiceTests
{
    [Fact]
    public async Task The_token_posted_by_the_widget_page_is_returned_and_raised()
    {
        string? page = null;
        using var http = new HttpClient();
        using var turnstile = new TurnstileService(url => _ = Task.Run(async () =>
        {
            page = await http.GetStringAsync(url);
            await http.PostAsync(url + "token", new StringContent("turnstile-token"));
        }));
        string? raised = null;
        turnstile.OnTokenReceived += token => raised = token;

        var result = await turnstile.StartAndWaitForTokenAsync(timeoutSeconds: 30);

        Assert.Equal("turnstile-token", result);
        Assert.Equal("turnstile-token", raised);
        Assert.Equal("turnstile-token", turnstile.Token);
        Assert.Contains("cf-turnstile", page);
        turnstile.Reset();
        Assert.Null(turnstile.Token);
    }

    [Fact]
    public async Task No_token_in_time_gives_null()
    {
        using var turnstile = new TurnstileService(_ => { });
        var raised = false;
        turnstile.OnTokenReceived += _ => raised = true;

        Assert.Null(await turnstile.StartAndWaitForTokenAsync(timeoutSeconds: 1));
        Assert.False(raised);
        Assert.Null(turnstile.Token);
    }
}
