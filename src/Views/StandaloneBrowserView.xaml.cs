/*
 * Hosts an embedded Chromium browser with an in-memory session that opens either the e-Devlet
 * login or the Katip page, and blocks login when the identity field holds one of a given set of
 * values. The constructor builds a JavaScript guard from those values. The guard is injected into
 * main frames on the login host at load start and load end, and a 250 ms timer also evaluates it.
 * A match reported by a page message or found by polling ends in BlockIdentity, which stops
 * loading and raises OnBranchIdentityBlocked once. Dispose detaches every handler and releases the
 * browser and its context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using KatipBrowser.Helpers;
using CefSharp;
using CefSharp.Wpf;
using Newtonsoft.Json;

namespace KatipBrowser.Views
{
    /// <summary>
    /// The official e-Devlet shell.
    /// </summary>
    public partial class StandaloneBrowserView : UserControl, IDisposable
    {
        public const string EDevletUrl = "https://giris.turkiye.gov.tr/Giris/";
        public const string KatipUrl = "https://www.turkiye.gov.tr/acshb-isg-katip";

        private ChromiumWebBrowser? _browser;
        private RequestContext? _context;
        private string _destination;
        private bool _disposed;
        public event Action? OnHome;
        public event Action? OnBranchIdentityBlocked;

        /// <summary>
        /// Fallback polling for when the page's message does not arrive; started in OnLoaded once a
        /// browser exists.
        /// </summary>
        private readonly DispatcherTimer _identityTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
        private readonly string _identityGuard;
        /// <summary>
        /// Makes BlockIdentity act once, even when both the message path and polling report the
        /// same match.
        /// </summary>
        private bool _blocked;
        /// <summary>
        /// Stops timer ticks from overlapping while an earlier evaluation is still being awaited.
        /// </summary>
        private bool _checkingIdentity;

        public StandaloneBrowserView(
            bool openKatip = false,
            IEnumerable<string>? branchIdentities = null)
        {
            InitializeComponent();
            // Values are de-duplicated and serialised as a JSON array so they can be embedded as a
            // literal in the script's Set; null gives [], and ["a","a","b"] becomes ["a","b"].
            var identities = JsonConvert.SerializeObject((branchIdentities ?? Array.Empty<string>()).Distinct().ToArray());
            // The script runs only in the top window on the login origin, and its window flag
            // makes repeat injections do nothing. It checks the trimmed #tridField value on input,
            // change and submit in the capture phase and every 100 ms. On a match it cancels the
            // submit, sets a match flag and posts one message to the host. __checkBranchIdentity
            // lets the host re-run the check and read that flag.
            _identityGuard = @"(() => {
    if (window !== window.top || location.origin !== 'https://giris.turkiye.gov.tr' || window.__branchIdentityGuard) return;
    window.__branchIdentityGuard = true;
    const blocked = new Set(" + identities + @"    );
    let reported = false;
    function check(event) {
        const field = document.querySelector('#tridField');
        if (!field || !blocked.has(field.value.trim())) return;
        window.__branchIdentityMatched = true;
        if (event && event.type === 'submit') { event.preventDefault(); event.stopImmediatePropagation(); }
        if (!reported && window.CefSharp && typeof CefSharp.PostMessage === 'function') {
            try {
                CefSharp.PostMessage('branch-identity-blocked');
                reported = true;
            } catch (_) { /* Native polling also observes the match. */ }
        }
    }
    window.__checkBranchIdentity = () => { check(); return window.__branchIdentityMatched === true; };
    for (const type of ['input', 'change', 'submit'])
        document.addEventListener(type, check, true);
    const timer = setInterval(check, 100);
    window.addEventListener('pagehide', () => clearInterval(timer), { once: true });
    check();
})();";

            _destination = openKatip ? KatipUrl : EDevletUrl;

            // The browser is created on Loaded, not here, so the control is in the visual tree
            // before Chromium starts.
            Loaded += OnLoaded;
            _identityTimer.Tick += CheckIdentity;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is re-added to the tree; this keeps a single
            // browser, and none after Dispose.
            if (_browser != null || _disposed) return;

            _context = new RequestContext(new RequestContextSettings
            {
                // No cache path: the session lives in memory only.
                CachePath = string.Empty,
                PersistSessionCookies = false
            });

            _browser = new ChromiumWebBrowser(_destination)
            {
                RequestContext = _context,
                LifeSpanHandler = new BrowserLifeSpanHandler()
            };

            _browser.LoadingStateChanged += OnLoadingStateChanged;
            _browser.LoadError += OnLoadError;
            _browser.FrameLoadStart += OnFrameLoadStart;
            _browser.FrameLoadEnd += OnFrameLoadEnd;
            _browser.JavascriptMessageReceived += OnJavascriptMessage;
            _browser.PreviewMouseDown += OnBrowserMouseDown;

            BrowserContainer.Children.Add(_browser);
            // Polling can start at once, because CheckIdentity returns early until the browser is
            // initialized.
            _identityTimer.Start();

            AddressBar.Text = _destination;
            StatusText.Text = "Girişi ve gerekiyorsa ek doğrulamayı açılan resmî sayfada tamamlayın.";
        }

        public void NavigateTo(bool katip)
        {
            if (_disposed) return;
            _destination = katip ? KatipUrl : EDevletUrl;
            // Before Loaded there is no browser, so only the stored destination changes and
            // OnLoaded opens it.
            _browser?.Load(_destination);
        }

        private void InjectIdentityGuard(IFrame frame)
        {
            // Only a valid main frame is considered, and only on https, default port and the exact
            // login host; other pages never get the script.
            if (_disposed || !frame.IsMain || !frame.IsValid) return;
            if (Uri.TryCreate(frame.Url, UriKind.Absolute, out var uri) &&
                uri.Scheme == Uri.UriSchemeHttps &&
                uri.IsDefaultPort &&
                uri.Host == "giris.turkiye.gov.tr")
            {
                // Injecting at both load start and load end is harmless because the script's
                // window flag turns the second run into a no-op.
                frame.ExecuteJavaScriptAsync(_identityGuard);
            }
        }

        private void OnFrameLoadStart(object? sender, FrameLoadStartEventArgs e)
            => InjectIdentityGuard(e.Frame);

        private void OnFrameLoadEnd(object? sender, FrameLoadEndEventArgs e)
            => InjectIdentityGuard(e.Frame);

        private void OnJavascriptMessage(object? sender, JavascriptMessageReceivedEventArgs e)
        {
            // The message is acted on only from the main frame on the same https login host the
            // guard is injected into, so the same string from any other page is ignored.
            if (e.Message?.ToString() != "branch-identity-blocked" ||
                !e.Frame.IsMain ||
                !Uri.TryCreate(e.Frame.Url, UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttps ||
                !uri.IsDefaultPort ||
                uri.Host != "giris.turkiye.gov.tr")
            {
                return;
            }
            // BlockIdentity stops the timer and raises an event, so it is queued onto the view's
            // dispatcher.
            Dispatcher.BeginInvoke(() => BlockIdentity());
        }

        private void BlockIdentity()
        {
            if (_disposed || _blocked) return;
            _blocked = true;
            _identityTimer.Stop();
            _browser?.Stop();
            OnBranchIdentityBlocked?.Invoke();
        }

        private async void CheckIdentity(object? sender, EventArgs e)
        {
            // At most one evaluation runs at a time; a tick that arrives while one is awaiting is
            // skipped.
            if (_disposed || _checkingIdentity || _browser?.IsBrowserInitialized != true) return;
            _checkingIdentity = true;
            try
            {
                using var frame = _browser.GetMainFrame();
                if (!frame.IsValid ||
                    !Uri.TryCreate(frame.Url, UriKind.Absolute, out var uri) ||
                    uri.Scheme != Uri.UriSchemeHttps ||
                    !uri.IsDefaultPort ||
                    uri.Host != "giris.turkiye.gov.tr")
                {
                    return;
                }
                // Prepending the guard installs it if injection was missed. The trailing
                // expression becomes the script's result, true only after a match.
                var script = _identityGuard + "\nwindow.__checkBranchIdentity ? window.__checkBranchIdentity() : false;";
                var response = await frame.EvaluateScriptAsync(script);
                // _disposed is checked again because Dispose may run while the evaluation is
                // awaited.
                if (!_disposed && response.Success && response.Result is true) BlockIdentity();
            }
            catch (Exception)
            {
                // Navigation may invalidate the browser frame during polling.
            }
            finally
            {
                _checkingIdentity = false;
            }
        }

        private void OnLoadingStateChanged(object? sender, LoadingStateChangedEventArgs e)
        {
            // The update is queued on the dispatcher and re-checks disposal, because the view may
            // be disposed before it runs.
            Dispatcher.BeginInvoke(() =>
            {
                if (_disposed || _browser == null) return;
                AddressBar.Text = _browser.Address;
                StatusText.Text = e.IsLoading ? "Sayfa yükleniyor…" : "Şubesiz erişim";
            });
        }

        private void OnLoadError(object? sender, LoadErrorEventArgs e)
        {
            // Subframe errors and aborted loads, such as one cancelled by a new navigation, leave
            // the status text unchanged.
            if (!e.Frame.IsMain || e.ErrorCode == CefErrorCode.Aborted) return;
            Dispatcher.BeginInvoke(() =>
            {
                if (!_disposed)
                    StatusText.Text = "Sayfa açılamadı. Bağlantınızı kontrol edip Yenile düğmesine basın.";
            });
        }

        private void OnBrowserMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Give the browser keyboard focus when it is clicked.
            Dispatcher.BeginInvoke(() =>
            {
                // Input priority lets the click reach the browser first. Focus is then set on the
                // WPF element, on the keyboard and on the CEF host.
                if (_disposed || _browser?.IsBrowserInitialized != true) return;
                _browser.Focus();
                Keyboard.Focus(_browser);
                _browser.GetBrowserHost()?.SetFocus(true);
            }, System.Windows.Threading.DispatcherPriority.Input);
        }

        // ── Navigation buttons ────────────────────────────────────────────────

        private void EDevlet_Click(object sender, RoutedEventArgs e) => NavigateTo(false);
        private void Katip_Click(object sender, RoutedEventArgs e) => NavigateTo(true);

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (_browser?.CanGoBack == true) _browser.Back();
        }

        private void Forward_Click(object sender, RoutedEventArgs e)
        {
            if (_browser?.CanGoForward == true) _browser.Forward();
        }

        private void Reload_Click(object sender, RoutedEventArgs e) => _browser?.Reload();
        private void Home_Click(object sender, RoutedEventArgs e) => OnHome?.Invoke();

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Route Ctrl+A/C/V/X to the focused frame and let the
            // browser's own editing command run.
            if (Keyboard.Modifiers == ModifierKeys.Control &&
                (_browser?.IsKeyboardFocusWithin == true) &&
                _browser.IsBrowserInitialized)
            {
                // The focused frame is preferred so the command acts where the caret is, for
                // example inside an iframe form; the main frame is the fallback.
                using var frame = _browser.GetFocusedFrame() ?? _browser.GetMainFrame();
                if (frame != null)
                {
                    switch (e.Key)
                    {
                        case Key.A: frame.SelectAll(); e.Handled = true; break;
                        case Key.C: frame.Copy(); e.Handled = true; break;
                        case Key.V: frame.Paste(); e.Handled = true; break;
                        case Key.X: frame.Cut(); e.Handled = true; break;
                    }
                }
            }
            // The base handler still runs for every key, including the ones handled above.
            base.OnPreviewKeyDown(e);
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Set first so the timer and any callbacks already queued on the dispatcher see it and
            // return early.
            _disposed = true;

            _identityTimer.Stop();
            _identityTimer.Tick -= CheckIdentity;

            Loaded -= OnLoaded;
            if (_browser != null)
            {
                // Handlers are detached before the browser is disposed, so none of them runs
                // against a disposed browser.
                _browser.LoadingStateChanged -= OnLoadingStateChanged;
                _browser.LoadError -= OnLoadError;
                _browser.FrameLoadStart -= OnFrameLoadStart;
                _browser.FrameLoadEnd -= OnFrameLoadEnd;
                _browser.JavascriptMessageReceived -= OnJavascriptMessage;
                _browser.PreviewMouseDown -= OnBrowserMouseDown;
                BrowserContainer.Children.Remove(_browser);
                _browser.Dispose();
                _browser = null;
            }
            // The request context is disposed only after the browser that uses it.
            _context?.Dispose();
            _context = null;
            // Clearing the events drops references to their subscribers.
            OnHome = null;
            OnBranchIdentityBlocked = null;
        }
    }
}
