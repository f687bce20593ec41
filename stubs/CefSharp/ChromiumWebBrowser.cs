// Stand-in for CefSharp.Wpf.ChromiumWebBrowser: a WPF control that draws nothing. Once loaded it reports itself
// initialized; Load records the address and raises the main frame's load events for an empty page.
using System.Windows;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        public static readonly DependencyProperty IsBrowserInitializedProperty = DependencyProperty.Register(
            nameof(IsBrowserInitialized), typeof(bool), typeof(ChromiumWebBrowser),
            new PropertyMetadata(false, (d, e) => ((ChromiumWebBrowser)d).IsBrowserInitializedChanged?.Invoke(d, e)));

        private readonly StandInBrowser _browser;

        public ChromiumWebBrowser(string initialAddress = null)
        {
            _browser = new StandInBrowser(this);
            Address = initialAddress;
            Loaded += (_, _) =>
            {
                if (IsBrowserInitialized) return;
                SetValue(IsBrowserInitializedProperty, true);
                if (!string.IsNullOrEmpty(Address)) Load(Address);
            };
        }

        public event DependencyPropertyChangedEventHandler IsBrowserInitializedChanged;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<LoadErrorEventArgs> LoadError;
        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<JavascriptMessageReceivedEventArgs> JavascriptMessageReceived;

        public string Address { get; private set; }
        public bool IsBrowserInitialized => (bool)GetValue(IsBrowserInitializedProperty);
        public bool CanGoBack => _browser.CanGoBack;
        public bool CanGoForward => _browser.CanGoForward;
        public IRequestContext RequestContext { get; set; }
        public IDownloadHandler DownloadHandler { get; set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }

        public IBrowser GetBrowser() => IsBrowserInitialized ? _browser : null;

        public void Load(string url)
        {
            Address = url;
            if (!IsBrowserInitialized) return;
            _browser.Navigate(url);
        }

        internal void RaiseLoad()
        {
            var frame = _browser.MainFrame;
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(true));
            FrameLoadStart?.Invoke(this, new FrameLoadStartEventArgs(frame));
            FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(frame));
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(false));
        }

        public void Dispose()
        {
            SetValue(IsBrowserInitializedProperty, false);
        }
    }

    internal sealed class StandInBrowser : IBrowser, IBrowserHost
    {
        private readonly ChromiumWebBrowser _control;
        private readonly List<string> _history = new();
        private int _index = -1;

        public StandInBrowser(ChromiumWebBrowser control) => _control = control;

        public IFrame MainFrame => new StandInFrame(_index >= 0 ? _history[_index] : "about:blank");
        public IFrame FocusedFrame => MainFrame;
        public bool CanGoBack => _index > 0;
        public bool CanGoForward => _index < _history.Count - 1;

        public void Navigate(string url)
        {
            _history.RemoveRange(_index + 1, _history.Count - _index - 1);
            _history.Add(url);
            _index++;
            _control.RaiseLoad();
        }

        public IBrowserHost GetHost() => this;
        public void GoBack() => Move(-1);
        public void GoForward() => Move(1);
        public void Reload(bool ignoreCache = false) => _control.RaiseLoad();
        public void StopLoad() { }
        public void SetFocus(bool focus) { }
        public void ShowDevTools(IWindowInfo windowInfo = null, int inspectElementAtX = 0, int inspectElementAtY = 0) { }
        public void Dispose() { }

        private void Move(int step)
        {
            if (_index + step < 0 || _index + step >= _history.Count) return;
            _index += step;
            _control.RaiseLoad();
        }
    }

    internal sealed class StandInFrame : IFrame
    {
        public StandInFrame(string url) => Url = url;

        public bool IsValid => true;
        public bool IsMain => true;
        public string Url { get; }

        public void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank", int startLine = 1) { }

        public Task<JavascriptResponse> EvaluateScriptAsync(string script, string scriptUrl = "about:blank", int startLine = 1, TimeSpan? timeout = null, bool useImmediatelyInvokedFuncExpression = false)
            => Task.FromResult(new JavascriptResponse { Success = false, Message = "Stand-in browser: no page script engine." });

        public void Copy() { }
        public void Cut() { }
        public void Paste() { }
        public void SelectAll() { }
        public void Dispose() { }
    }
}
