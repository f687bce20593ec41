using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using CefSharp;
using CefSharp.DevTools;
using CefSharp.DevTools.Network;
using CefSharp.Wpf;
using KatipBrowser.Helpers;
using KatipBrowser.Models;
using KatipBrowser.Services;
using KatipBrowser.Views;
using Newtonsoft.Json;

namespace KatipBrowser.ViewModels
{
    /// <summary>
    /// Şube tarayıcı sekmesi: e-Devlet girişi, yedek kodlar, İSG-KATİP token ve oturum kaydı, senkronizasyon.
    /// </summary>
    public class BrowserViewModel : BaseViewModel, IDisposable
    {
        private const string KatipSiteUrl = "https://isgkatip.csgb.gov.tr/";
        private const string KatipApiUrl = KatipSiteUrl + "be/";
        private const string EDevletHost = "giris.turkiye.gov.tr";
        private const string CodeFieldSelector = "input[id*='kod' i], input[name*='kod' i]";
        private const string PageStateScript =
            "document.querySelector('#tridField') ? 'login' : (document.querySelector(\"" + CodeFieldSelector + "\") ? 'code' : '')";

        private readonly ApiService _apiService;
        private readonly SyncService _syncService;
        private readonly SessionService _sessionService = new();
        private readonly int _companyId;
        private ChromiumWebBrowser? _browser;
        private ContractResponseObserver? _contractObserver;
        private DevToolsClient? _tokenClient;
        private Credential? _credential;
        private string _katipToken = string.Empty;
        private string? _handledPage;
        private string _currentUrl = string.Empty;

        public int BranchId { get; }
        public string BranchName { get; }

        public string CurrentUrl
        {
            get => _currentUrl;
            set => SetProperty(ref _currentUrl, value);
        }

        public RelayCommand NavigateCommand { get; }

        public event Action<string, string>? OnDownloadCompleted;
        public event Action? OnNavigateToBranch;

        public BrowserViewModel(ApiService apiService, ConfigService configService, SyncService syncService, Branch branch, int companyId)
        {
            _apiService = apiService;
            _syncService = syncService;
            _companyId = companyId;
            BranchId = branch.BranchId;
            BranchName = branch.BranchName;
            NavigateCommand = new RelayCommand(url => Navigate(url as string ?? CurrentUrl));
        }

        public void SetLoginCredential(Credential? credential)
        {
            _credential = credential;
            _handledPage = null;
            if (_browser?.IsBrowserInitialized == true)
            {
                _ = HandleEDevletPageAsync();
            }
        }

        public void InitializeBrowser(ChromiumWebBrowser browser)
        {
            _browser = browser;
            var downloadHandler = new DownloadHandler();
            downloadHandler.OnDownloadCompleted += (fileName, fullPath) =>
                Application.Current.Dispatcher.BeginInvoke(() => OnDownloadCompleted?.Invoke(fileName, fullPath));
            browser.DownloadHandler = downloadHandler;
            browser.FrameLoadStart += OnFrameLoadStart;
            browser.FrameLoadEnd += OnFrameLoadEnd;
            browser.IsBrowserInitializedChanged += OnBrowserInitializedChanged;
            browser.Load(StandaloneBrowserView.KatipUrl);
        }

        public async Task InitializeWithSessionAsync(BranchSession session)
        {
            if (_browser == null) return;

            var cookieManager = _browser.RequestContext.GetCookieManager(null);
            foreach (var cookie in session.Cookies)
            {
                await cookieManager.SetCookieAsync($"https://{cookie.Domain.TrimStart('.')}{cookie.Path}", new CefSharp.Cookie
                {
                    Name = cookie.Name,
                    Value = cookie.Value,
                    Domain = cookie.Domain,
                    Path = cookie.Path,
                    Expires = cookie.Expires,
                    HttpOnly = cookie.HttpOnly,
                    Secure = cookie.Secure
                });
            }

            if (!string.IsNullOrEmpty(session.KatipToken))
            {
                _katipToken = session.KatipToken;
                _syncService.Start(new SyncRequest { Token = session.KatipToken, CompanyId = _companyId, BranchId = BranchId });
            }

            _browser.Load(KatipSiteUrl);
        }

        private void Navigate(string url)
        {
            if (_browser == null || string.IsNullOrWhiteSpace(url)) return;
            url = url.Trim();
            _browser.Load(url.Contains("://") ? url : "https://" + url);
        }

        private void OnFrameLoadStart(object? sender, FrameLoadStartEventArgs e)
        {
            if (e.Frame.IsMain)
            {
                Application.Current.Dispatcher.BeginInvoke(() => CurrentUrl = e.Url);
            }
        }

        private async void OnBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_browser?.IsBrowserInitialized != true || _contractObserver != null) return;

            try
            {
                var browser = _browser.GetBrowser();
                _contractObserver = new ContractResponseObserver(browser, RecordObservationAsync, App.Log);
                await _contractObserver.StartAsync();

                _tokenClient = browser.GetDevToolsClient();
                _tokenClient.Network.RequestWillBeSent += OnRequestWillBeSent;
                await _tokenClient.Network.EnableAsync();
            }
            catch (Exception ex)
            {
                App.Log($"[{BranchName}] Ağ takibi başlatılamadı: {ex.Message}");
            }
        }

        private Task RecordObservationAsync(AssignmentObservation observation)
        {
            observation.BranchId = BranchId;
            return _apiService.AssignmentLogs.RecordAsync(observation, _apiService.CurrentUserId);
        }

        // ========== e-Devlet girişi ve yedek kodlar ==========

        private async void OnFrameLoadEnd(object? sender, FrameLoadEndEventArgs e)
        {
            if (e.Frame.IsMain)
            {
                await HandleEDevletPageAsync();
            }
        }

        private async Task HandleEDevletPageAsync()
        {
            try
            {
                string url;
                JavascriptResponse response;
                using (var frame = _browser?.GetMainFrame())
                {
                    if (frame == null || !frame.IsValid || !IsEDevletPage(frame.Url)) return;
                    url = frame.Url;
                    response = await frame.EvaluateScriptAsync(PageStateScript);
                }

                var state = response.Success ? response.Result as string : null;
                var page = state + ":" + url;
                if (string.IsNullOrEmpty(state) || page == _handledPage) return;

                if (state == "login")
                {
                    if (_credential == null) return;
                    _handledPage = page;
                    ExecuteOnPage(SubmitScript(("#tridField", _credential.KatipUsername), ("#egpField", _credential.KatipPassword)));
                }
                else
                {
                    _handledPage = page;
                    await OfferBackupCodeAsync();
                }
            }
            catch (Exception ex)
            {
                HandlePortalError(ex);
            }
        }

        private async Task OfferBackupCodeAsync()
        {
            var codes = await _apiService.GetUnusedBackupCodesAsync(BranchId);
            var items = codes.Select((c, i) => new BackupCodeItem { Index = i + 1, Id = c.Id, Code = c.Code, Status = "Kullanılmadı" }).ToList();
            if (items.Count == 0)
            {
                App.Log($"[{BranchName}] Kullanılmamış yedek kod yok.");
                return;
            }

            var selected = await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var dialog = new BackupCodesDialog(items) { Title = $"Yedek Kodlar - {BranchName}", Owner = Application.Current.MainWindow };
                return dialog.ShowDialog() == true ? items.FirstOrDefault(i => i.Code == dialog.SelectedCode) : null;
            });
            if (selected == null) return;

            ExecuteOnPage(SubmitScript((CodeFieldSelector, selected.Code)));
            await _apiService.MarkBackupCodeUsedAsync(selected.Id);
        }

        private void ExecuteOnPage(string script)
        {
            using var frame = _browser?.GetMainFrame();
            frame?.ExecuteJavaScriptAsync(script);
        }

        // Fills each field (CSS selector, value), then submits the form of the last one.
        private static string SubmitScript(params (string Selector, string Value)[] fields)
            => "(() => { let form = null; for (const [selector, value] of " +
               JsonConvert.SerializeObject(fields.Select(f => new[] { f.Selector, f.Value })) +
               ") { const field = document.querySelector(selector); if (!field) return; field.value = value;" +
               " field.dispatchEvent(new Event('input', { bubbles: true })); form = field.form; }" +
               " const button = form && form.querySelector('[type=submit]'); if (button) button.click(); else if (form) form.submit(); })();";

        private static bool IsEDevletPage(string url)
            => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Host == EDevletHost;

        // ========== İSG-KATİP token ve oturum ==========

        private void OnRequestWillBeSent(object? sender, RequestWillBeSentEventArgs e)
        {
            if (!e.Request.Url.StartsWith(KatipApiUrl, StringComparison.OrdinalIgnoreCase)) return;

            var token = e.Request.Headers?.FirstOrDefault(h => h.Key.Equals("token", StringComparison.OrdinalIgnoreCase)).Value;
            if (string.IsNullOrEmpty(token) || token == _katipToken) return;

            _katipToken = token;
            _ = SaveTokenAndSessionAsync(token);
        }

        private async Task SaveTokenAndSessionAsync(string token)
        {
            try
            {
                var cookies = await _browser!.RequestContext.GetCookieManager(null).VisitAllCookiesAsync();
                var session = new BranchSession
                {
                    BranchId = BranchId,
                    KatipToken = token,
                    SavedAt = DateTime.Now,
                    Cookies = cookies.Select(c => new SessionCookie
                    {
                        Name = c.Name,
                        Value = c.Value,
                        Domain = c.Domain,
                        Path = c.Path,
                        Expires = c.Expires,
                        HttpOnly = c.HttpOnly,
                        Secure = c.Secure
                    }).ToList()
                };

                await _sessionService.SaveToFileAsync(session);
                _syncService.Start(new SyncRequest { Token = token, CompanyId = _companyId, BranchId = BranchId });

                await _apiService.SaveOrUpdateKatipTokenAsync(BranchId, token);
                await _sessionService.SaveToApiAsync(session, _apiService);
                App.Log($"[{BranchName}] İSG-KATİP token ve oturum kaydedildi.");
            }
            catch (Exception ex)
            {
                HandlePortalError(ex);
            }
        }

        private void HandlePortalError(Exception ex)
        {
            App.Log($"[{BranchName}] {ex.GetType().Name}: {ex.Message}");
            if (ex is UnauthorizedAccessException || ex is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized })
            {
                Application.Current.Dispatcher.BeginInvoke(() => OnNavigateToBranch?.Invoke());
            }
        }

        public void Dispose()
        {
            _syncService.Stop(BranchId);
            _contractObserver?.Dispose();
            _contractObserver = null;
            if (_tokenClient != null)
            {
                _tokenClient.Network.RequestWillBeSent -= OnRequestWillBeSent;
                _tokenClient.Dispose();
                _tokenClient = null;
            }
            if (_browser != null)
            {
                _browser.FrameLoadStart -= OnFrameLoadStart;
                _browser.FrameLoadEnd -= OnFrameLoadEnd;
                _browser.IsBrowserInitializedChanged -= OnBrowserInitializedChanged;
                _browser.Dispose();
                _browser = null;
            }
        }
    }
}
