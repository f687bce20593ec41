using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace KatipBrowser.Services;

/// <summary>
/// Cloudflare Turnstile doğrulaması: yerel bir sayfayı varsayılan tarayıcıda açar ve
/// widget'ın ürettiği token'ı bu makinedeki dinleyiciye geri alır.
/// </summary>
public sealed class TurnstileService : IDisposable
{
    private const string PageHtml = """
        <!DOCTYPE html>
        <html lang="tr">
        <head>
            <meta charset="utf-8">
            <title>KatipBrowser Güvenlik Doğrulaması</title>
            <script src="https://challenges.cloudflare.com/turnstile/v0/api.js" async defer></script>
        </head>
        <body style="font-family: sans-serif; text-align: center; margin-top: 80px">
            <p id="status">Açılan tarayıcıda doğrulamayı tamamlayın</p>
            <!-- Cloudflare'in herkese açık, her zaman geçen test site anahtarı -->
            <div class="cf-turnstile" data-sitekey="1x00000000000000000000AA" data-callback="onTurnstile"></div>
            <script>
                function onTurnstile(token) {
                    fetch('/token', { method: 'POST', body: token }).then(function () {
                        document.getElementById('status').textContent = 'Doğrulama tamamlandı. KatipBrowser uygulamasına dönebilirsiniz.';
                    });
                }
            </script>
        </body>
        </html>
        """;

    private readonly Action<string> _openBrowser;
    private HttpListener? _listener;

    public string? Token { get; private set; }
    public event Action<string>? OnTokenReceived;

    public TurnstileService(Action<string>? openBrowser = null)
    {
        _openBrowser = openBrowser ?? (url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose());
    }

    public async Task<string?> StartAndWaitForTokenAsync(int timeoutSeconds)
    {
        StopListening();
        var tokenSource = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var listener = new HttpListener();
        var url = $"http://localhost:{GetFreePort()}/";
        listener.Prefixes.Add(url);
        listener.Start();
        _listener = listener;
        _ = ServeAsync(listener, tokenSource);

        _openBrowser(url);
        var completed = await Task.WhenAny(tokenSource.Task, Task.Delay(TimeSpan.FromSeconds(timeoutSeconds)));
        StopListening();
        if (completed != tokenSource.Task) return null;

        Token = tokenSource.Task.Result;
        OnTokenReceived?.Invoke(Token);
        return Token;
    }

    private static async Task ServeAsync(HttpListener listener, TaskCompletionSource<string> tokenSource)
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception)
            {
                return; // Dinleyici kapatıldı.
            }

            try
            {
                var response = context.Response;
                if (context.Request.HttpMethod == "POST" && context.Request.Url?.AbsolutePath == "/token")
                {
                    using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                    var token = (await reader.ReadToEndAsync()).Trim();
                    response.StatusCode = token.Length > 0 ? 200 : 400;
                    response.Close();
                    if (token.Length > 0) tokenSource.TrySetResult(token);
                    continue;
                }

                var page = Encoding.UTF8.GetBytes(PageHtml);
                response.ContentType = "text/html; charset=utf-8";
                response.ContentLength64 = page.Length;
                await response.OutputStream.WriteAsync(page);
                response.Close();
            }
            catch (Exception)
            {
                // Tarayıcı bağlantıyı kapattı; sonraki isteği bekle.
            }
        }
    }

    private static int GetFreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private void StopListening()
    {
        _listener?.Close();
        _listener = null;
    }

    public void Reset() => Token = null;

    public void Dispose() => StopListening();
}
