/*
 * Hosts a Chromium browser inside a view whose DataContext is a BrowserViewModel, and gives each
 * branch id its own on-disk cache and cookie store through a separate request context. On first
 * load the view builds the browser and hands it to the view model. It also subscribes to download
 * completion, which records the file, shows a popup that hides itself after eight seconds and
 * refreshes any open downloads window. Several handlers push keyboard focus into the browser host,
 * and Ctrl shortcuts are routed to the focused frame's clipboard commands.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Wpf;
using KatipBrowser.Services;
using KatipBrowser.ViewModels;

namespace KatipBrowser.Views;

/// <summary>
/// Tarayıcı görünümü — sekme içindeki tarayıcı paneli.
/// Her şube için ayrı CEF cache (izole tarayıcı oturumu).
/// </summary>
public partial class BrowserView : UserControl
{
    /// <summary>
    /// Set only by CreateIsolatedBrowser, so it stays null if the DataContext was not a
    /// BrowserViewModel at first load, and later uses check for null.
    /// </summary>
    private ChromiumWebBrowser? _browser;
    private RequestContext? _requestContext;
    /// <summary>
    /// Loaded can fire again whenever the control re-enters the visual tree, and this flag keeps
    /// setup and the download subscription from running twice.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Target of the popup's open-file and show-in-folder actions, overwritten by each completed
    /// download, so only the latest one is reachable.
    /// </summary>
    private string _lastDownloadedFilePath = string.Empty;
    private DownloadHistoryService? _downloadHistory;
    private DownloadsPanel? _downloadsPanel;
    /// <summary>
    /// Cancelled when a newer download replaces the popup or the user closes it, so a stale timer
    /// cannot hide the current popup.
    /// </summary>
    private CancellationTokenSource? _popupAutohideCts;
    /// <summary>
    /// Non-null only while the downloads window is open, because its Closed handler resets this
    /// field and the panel.
    /// </summary>
    private Window? _downloadsWindow;

    public BrowserView()
    {
        InitializeComponent();
        Loaded += BrowserView_Loaded;
    }

    private void BrowserView_Loaded(object sender, RoutedEventArgs e)
    {
        if (_initialized) return;
        _initialized = true;

        if (DataContext is BrowserViewModel vm)
        {
            _downloadHistory = new DownloadHistoryService();
            CreateIsolatedBrowser(vm.BranchId);
            // The null-forgiving operator holds because CreateIsolatedBrowser assigns _browser
            // before returning.
            vm.InitializeBrowser(_browser!);

            vm.OnDownloadCompleted += (fileName, fullPath) =>
            {
                // Size stays 0 when the file is missing or unreadable, so the record is still
                // added instead of the handler throwing.
                long fileSize = 0;
                try { if (File.Exists(fullPath)) fileSize = new FileInfo(fullPath).Length; }
                catch { }
                _downloadHistory.AddRecord(fileName, fullPath, fileSize, vm.BranchId, vm.BranchName);
                ShowDownloadCompleted(fileName, fullPath);
                _downloadsPanel?.LoadDownloads();
            };
        }
    }

    /// <summary>
    /// Her şube için ayrı CEF cache dizini oluşturur — oturum izolasyonu.
    /// </summary>
    private void CreateIsolatedBrowser(int branchId)
    {
        // For example, branch 3 maps to LocalApplicationData\OsgbKatipBrowser\cef_cache\branch_3,
        // so the same branch reuses its cookies and cache across runs while other branches never
        // share them.
        var cachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OsgbKatipBrowser", "cef_cache", $"branch_{branchId}");

        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(cachePath);

        _requestContext = new RequestContext(new RequestContextSettings
        {
            CachePath = cachePath,
            PersistSessionCookies = true
        });

        _browser = new ChromiumWebBrowser("about:blank")
        {
            RequestContext = _requestContext
        };

        BrowserContainer.Children.Add(_browser);

        _browser.PreviewMouseLeftButtonDown += Browser_PreviewMouseDown;
        _browser.PreviewMouseRightButtonDown += Browser_PreviewMouseDown;
        
        // The CEF host cannot take focus until the native browser exists, and Background priority
        // defers the call until pending layout work has run.
        _browser.IsBrowserInitializedChanged += (s, args) =>
        {
            if (_browser.IsBrowserInitialized)
            {
                Dispatcher.BeginInvoke(new Action(() => { SetBrowserFocus(); }), System.Windows.Threading.DispatcherPriority.Background);
            }
        };

        // GetWindow returns null if the view is not attached to a window yet, and then no
        // activation handler is registered.
        var parentWindow = Window.GetWindow(this);
        if (parentWindow != null)
        {
            parentWindow.Activated += (s, args) =>
            {
                if (_browser != null && _browser.IsVisible && _browser.IsBrowserInitialized)
                {
                    Dispatcher.BeginInvoke(new Action(() => { SetBrowserFocus(); }), System.Windows.Threading.DispatcherPriority.Background);
                }
            };
        }

        // Focus olayı yakalayıcı
        this.GotFocus += (s, args) =>
        {
            if (args.OriginalSource == _browser || args.OriginalSource == this)
            {
                SetBrowserFocus();
            }
        };
    }

    private void Browser_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // WPF ve CEF odağını asenkron şekilde tarayıcıya ver
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // This runs at Input priority after the mouse event finishes, so the click's own focus
            // handling cannot override it. WPF focus is cleared and reassigned before the CEF host
            // is told.
            if (_browser == null) return;
            Keyboard.ClearFocus();
            _browser.Focus();
            Keyboard.Focus(_browser);
            SetBrowserFocus();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void SetBrowserFocus()
    {
        try
        {
            // Before initialization there is no host. Errors are swallowed so that a focus attempt
            // never breaks the input handler that called it.
            if (_browser?.IsBrowserInitialized == true)
            {
                _browser.GetBrowserHost()?.SetFocus(true);
            }
        }
        catch { }
    }

    private void UrlBar_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is BrowserViewModel vm)
        {
            // Navigates to whatever text is currently bound to the URL bar.
            vm.NavigateCommand.Execute(vm.CurrentUrl);
            
            // Odağı tarayıcıya taşı
            Dispatcher.BeginInvoke(new Action(() => { SetBrowserFocus(); }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// F12 works from anywhere in the view. Clipboard shortcuts apply only when the modifiers are
    /// exactly Control, so Ctrl+Shift+C falls through, and only while keyboard focus is inside an
    /// initialized browser.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.F12 && _browser != null)
        {
            var host = _browser.GetBrowser()?.GetHost();
            host?.ShowDevTools();
            e.Handled = true;
        }
        else if (Keyboard.Modifiers == ModifierKeys.Control && _browser != null && _browser.IsKeyboardFocusWithin && _browser.IsBrowserInitialized)
        {
            // Pano kısayollarını native CEF komutlarıyla karşıla
            IFrame? focusedFrame = _browser.GetFocusedFrame() ?? _browser.GetBrowser()?.MainFrame;
            // The focused frame is used first, with the main frame as a fallback when no frame has
            // focus.
            if (focusedFrame != null)
            {
                switch (e.Key)
                {
                    case Key.C:
                        focusedFrame.Copy();
                        e.Handled = true;
                        break;
                    case Key.V:
                        focusedFrame.Paste();
                        e.Handled = true;
                        break;
                    case Key.X:
                        focusedFrame.Cut();
                        e.Handled = true;
                        break;
                    case Key.A:
                        focusedFrame.SelectAll();
                        e.Handled = true;
                        break;
                }
            }
        }
        // The base handler runs even when the key was handled, and other Ctrl keys pass through
        // untouched.
        base.OnPreviewKeyDown(e);
    }

    public void ShowDownloadCompleted(string fileName, string fullPath)
    {
        _lastDownloadedFilePath = fullPath;
        DownloadFileName.Text = $"📄 {fileName}";
        DownloadFileName.ToolTip = fullPath;
        DownloadPopup.Visibility = Visibility.Visible;

        // If a download shows the popup at 0 s and a second one arrives at 5 s, the first timer is
        // cancelled and the popup hides at 13 s.
        _popupAutohideCts?.Cancel();
        _popupAutohideCts = new CancellationTokenSource();
        var ct = _popupAutohideCts.Token;
        
        // The continuation runs on the thread pool, so Invoke marshals back to the UI thread.
        // OnlyOnRanToCompletion skips it when the delay is cancelled.
        _ = Task.Delay(8000, ct).ContinueWith(_ =>
        {
            if (!ct.IsCancellationRequested)
                Dispatcher.Invoke(() => DownloadPopup.Visibility = Visibility.Collapsed);
        }, ct, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
    }

    private void OpenDownloadedFile_Click(object sender, MouseButtonEventArgs e)
    {
        try
        {
            if (!string.IsNullOrEmpty(_lastDownloadedFilePath) && File.Exists(_lastDownloadedFilePath))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = _lastDownloadedFilePath,
                    UseShellExecute = true
                });
            }
        }
        catch { }
    }

    private void OpenDownloadFolder_Click(object sender, MouseButtonEventArgs e)
    {
        try
        {
            if (!string.IsNullOrEmpty(_lastDownloadedFilePath))
            {
                var dirPath = Path.GetDirectoryName(_lastDownloadedFilePath);
                if (dirPath != null && Directory.Exists(dirPath))
                {
                    // The /select switch opens Explorer with the file highlighted, and the path is
                    // quoted so that spaces survive.
                    System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{_lastDownloadedFilePath}\"");
                }
            }
        }
        catch { }
    }

    private void CloseDownloadPopup_Click(object sender, RoutedEventArgs e)
    {
        DownloadPopup.Visibility = Visibility.Collapsed;
        _popupAutohideCts?.Cancel();
    }

    private void ToggleDownloads_Click(object sender, RoutedEventArgs e)
    {
        // An already open window is brought forward and refreshed instead of opening a second one.
        if (_downloadsWindow != null && _downloadsWindow.IsLoaded)
        {
            _downloadsWindow.Activate();
            _downloadsPanel?.LoadDownloads();
            return;
        }

        // History exists only after a load with a BrowserViewModel, so no window is built without
        // it.
        if (_downloadHistory == null) return;

        _downloadsPanel = new DownloadsPanel(_downloadHistory);

        _downloadsWindow = new Window
        {
            Title = "İNDİRİLENLER",
            Width = 700,
            Height = 500,
            MinWidth = 500,
            MinHeight = 350,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            Content = _downloadsPanel
        };

        _downloadsPanel.OnCloseRequested += () => _downloadsWindow.Close();

        _downloadsWindow.Closed += (s, args) =>
        {
            // Clearing both fields lets the next click build a fresh window, and it stops download
            // events from refreshing a closed panel.
            _downloadsWindow = null;
            _downloadsPanel = null;
        };

        _downloadsWindow.Show();
    }
}
