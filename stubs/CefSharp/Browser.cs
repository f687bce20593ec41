// Stand-in for CefSharp's browser, frame, request-context and handler types: nothing is rendered or loaded;
// scripts are not run (EvaluateScriptAsync answers that no engine ran it); cookies are kept in memory.
namespace CefSharp
{
    public interface IWebBrowser : IDisposable
    {
        string Address { get; }
        bool IsBrowserInitialized { get; }
        bool CanGoBack { get; }
        bool CanGoForward { get; }
        IDownloadHandler DownloadHandler { get; set; }
        ILifeSpanHandler LifeSpanHandler { get; set; }
        void Load(string url);
        IBrowser GetBrowser();
    }

    public interface IBrowser : IDisposable
    {
        IFrame MainFrame { get; }
        IFrame FocusedFrame { get; }
        bool CanGoBack { get; }
        bool CanGoForward { get; }
        IBrowserHost GetHost();
        void GoBack();
        void GoForward();
        void Reload(bool ignoreCache = false);
        void StopLoad();
    }

    public interface IBrowserHost : IDisposable
    {
        void SetFocus(bool focus);
        void ShowDevTools(IWindowInfo windowInfo = null, int inspectElementAtX = 0, int inspectElementAtY = 0);
    }

    public interface IFrame : IDisposable
    {
        bool IsValid { get; }
        bool IsMain { get; }
        string Url { get; }
        void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank", int startLine = 1);
        Task<JavascriptResponse> EvaluateScriptAsync(string script, string scriptUrl = "about:blank", int startLine = 1, TimeSpan? timeout = null, bool useImmediatelyInvokedFuncExpression = false);
        void Copy();
        void Cut();
        void Paste();
        void SelectAll();
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public object Result { get; set; }
    }

    public enum CefErrorCode
    {
        None = 0,
        Aborted = -3
    }

    public enum WindowOpenDisposition
    {
        Unknown = 0,
        CurrentTab = 1,
        NewForegroundTab = 3,
        NewBackgroundTab = 4,
        NewPopup = 5,
        NewWindow = 6
    }

    public interface IWindowInfo
    {
    }

    public interface IPopupFeatures
    {
    }

    public interface IBrowserSettings
    {
    }

    public interface ICompletionCallback
    {
    }

    public interface ILifeSpanHandler
    {
        bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName,
            WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo,
            IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser);
        void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser);
        bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
        void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
    }

    public interface IDownloadHandler
    {
        bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod);
        bool OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback);
        void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback);
    }

    public interface IBeforeDownloadCallback : IDisposable
    {
        bool IsDisposed { get; }
        void Continue(string downloadPath, bool showDialog);
    }

    public interface IDownloadItemCallback : IDisposable
    {
    }

    public class DownloadItem
    {
        public bool IsInProgress { get; set; }
        public bool IsComplete { get; set; }
        public bool IsCancelled { get; set; }
        public long CurrentSpeed { get; set; }
        public long TotalBytes { get; set; }
        public long ReceivedBytes { get; set; }
        public string FullPath { get; set; }
        public string SuggestedFileName { get; set; }
    }

    public class Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Domain { get; set; }
        public string Path { get; set; }
        public bool Secure { get; set; }
        public bool HttpOnly { get; set; }
        public DateTime? Expires { get; set; }
    }

    public interface ICookieManager
    {
    }

    public interface IRequestContext : IDisposable
    {
        ICookieManager GetCookieManager(ICompletionCallback callback);
    }

    public class RequestContextSettings
    {
        public string CachePath { get; set; }
        public bool PersistSessionCookies { get; set; }
    }

    public class RequestContext : IRequestContext
    {
        private readonly MemoryCookieManager _cookies = new();

        public RequestContext(RequestContextSettings settings)
        {
        }

        public ICookieManager GetCookieManager(ICompletionCallback callback) => _cookies;

        public void Dispose()
        {
        }
    }

    internal sealed class MemoryCookieManager : ICookieManager
    {
        public readonly List<Cookie> Cookies = new();
    }

    public static class AsyncExtensions
    {
        public static Task<bool> SetCookieAsync(this ICookieManager cookieManager, string url, Cookie cookie)
        {
            var cookies = ((MemoryCookieManager)cookieManager).Cookies;
            lock (cookies)
            {
                cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
                cookies.Add(cookie);
            }
            return Task.FromResult(true);
        }

        public static Task<List<Cookie>> VisitAllCookiesAsync(this ICookieManager cookieManager)
        {
            var cookies = ((MemoryCookieManager)cookieManager).Cookies;
            lock (cookies) return Task.FromResult(cookies.ToList());
        }
    }

    public static class WebBrowserExtensions
    {
        public static IBrowserHost GetBrowserHost(this IWebBrowser browser) => browser.GetBrowser()?.GetHost();
        public static IFrame GetMainFrame(this IWebBrowser browser) => browser.GetBrowser()?.MainFrame;
        public static IFrame GetFocusedFrame(this IWebBrowser browser) => browser.GetBrowser()?.FocusedFrame;
        public static void Back(this IWebBrowser browser) => browser.GetBrowser()?.GoBack();
        public static void Forward(this IWebBrowser browser) => browser.GetBrowser()?.GoForward();
        public static void Reload(this IWebBrowser browser) => browser.GetBrowser()?.Reload();
        public static void Stop(this IWebBrowser browser) => browser.GetBrowser()?.StopLoad();
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(bool isLoading) => IsLoading = isLoading;
        public bool IsLoading { get; }
    }

    // Never raised: the stand-in loads nothing, so nothing fails to load.
    public class LoadErrorEventArgs : EventArgs
    {
        public IFrame Frame { get; }
        public CefErrorCode ErrorCode { get; }
    }

    public class FrameLoadStartEventArgs : EventArgs
    {
        public FrameLoadStartEventArgs(IFrame frame) => (Frame, Url) = (frame, frame.Url);
        public IFrame Frame { get; }
        public string Url { get; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(IFrame frame) => (Frame, Url) = (frame, frame.Url);
        public IFrame Frame { get; }
        public string Url { get; }
    }

    // Never raised: the stand-in runs no page script.
    public class JavascriptMessageReceivedEventArgs : EventArgs
    {
        public IFrame Frame { get; }
        public object Message { get; }
    }
}
