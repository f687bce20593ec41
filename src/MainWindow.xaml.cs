/*
 * Hosts the application's single window. It swaps MainContent between the login, branch selection
 * and contract screens, and it manages a strip of browser tabs. A successful login stores the
 * response and sets the audit user, then shows branch selection. Branch selection's events open
 * branch tabs, a standalone tab or the contract screen, or log out. Each tab lives in three places
 * at once: its header border in TabBar, its view in BrowserContent and its record in _tabs. Adding
 * and removing a tab must touch all three together, and _activeTab decides which view is visible
 * and how each header is styled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfApplication = System.Windows.Application;
using KatipBrowser.Models;
using KatipBrowser.Services;
using KatipBrowser.ViewModels;
using KatipBrowser.Views;

namespace KatipBrowser
{
    public partial class MainWindow : Window
    {
        private readonly ApiService _apiService;
        private readonly ConfigService _configService;
        private readonly TurnstileService _turnstileService;
        private readonly SyncService _syncService;
        /// <summary>
        /// Open tabs in the order they were opened; when the active tab closes, the last entry here
        /// is the one selected next.
        /// </summary>
        private readonly List<BrowserTab> _tabs = new();
        /// <summary>
        /// Set on login success and reused by ShowBranchSelection and the contract screen's back
        /// action to rebuild branch selection; null before the first login.
        /// </summary>
        private LoginResponse? _currentLoginResponse;
        /// <summary>
        /// Tab whose view is visible, compared by reference for header styling and hover; null when
        /// no tab is selected.
        /// </summary>
        private BrowserTab? _activeTab;
        /// <summary>
        /// Blocks a second OpenStandaloneTab call while its asynchronous credential scan is still
        /// running.
        /// </summary>
        private bool _openingStandalone;

        /// <summary>
        /// Appends a timestamped line to startup_debug.log in the application's base directory; any
        /// exception is swallowed, so logging cannot break the caller.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup_debug.log"),
                    $"[{DateTime.Now:HH:mm:ss.fff}] [MainWindow] {msg}\n");
            }
            catch { }
        }

        /// <summary>
        /// Builds the services, restores a saved auth token and shows the login screen; any
        /// exception is logged with its stack trace and rethrown.
        /// </summary>
        public MainWindow()
        {
            try
            {
                Log("Constructor START");
                InitializeComponent();
                Log("InitializeComponent OK");

                _apiService = new ApiService();
                // Binds the status element to the API service's report object, so this must come
                // after _apiService is created.
                UserInfoReportStatus.DataContext = _apiService.UserInfoReports;
                _configService = new ConfigService();
                _turnstileService = new TurnstileService();
                // The sync service shares the same ApiService instance, so it sees the same token
                // and user.
                _syncService = new SyncService(_apiService, App.Log);
                Log("Services created OK");

                var config = _configService.Load();
                // A null or empty saved token is skipped, leaving the API service without one.
                if (!string.IsNullOrEmpty(config.AuthToken))
                {
                    _apiService.SetAuthToken(config.AuthToken);
                }

                Log("Calling NavigateToLogin...");
                // The login screen is shown even when a saved token was restored.
                NavigateToLogin();
                Log("NavigateToLogin OK");

                Loaded += (s, e) =>
                {
                    Log("Window Loaded event");
                    Activate();
                    // Setting Topmost on and then off brings the window to the front without
                    // leaving it pinned above other windows.
                    Topmost = true;
                    Topmost = false;
                    Focus();
                };
            }
            catch (Exception ex)
            {
                Log($"Constructor EXCEPTION: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// Sets the audit user to 0 and shows a freshly created LoginViewModel on each call,
        /// replacing whatever MainContent held.
        /// </summary>
        private void NavigateToLogin()
        {
            _apiService.SetAuditUser(0);
            try
            {
                Log("NavigateToLogin: Creating LoginViewModel...");
                var viewModel = new LoginViewModel(_apiService, _configService, _turnstileService);
                // On success the response is kept for later navigation, the audit user becomes the
                // logged-in id, a login report is started, and branch selection is shown.
                viewModel.OnLoginSuccess += (loginResponse) =>
                {
                    _currentLoginResponse = loginResponse;
                    _apiService.SetAuditUser(loginResponse.User.Id);
                    // The discarded task lets navigation continue without waiting for the report
                    // call to finish.
                    _ = _apiService.UserInfoReports.RecordLoginAsync(loginResponse.User.Id, App.StartupPolicyResult);
                    NavigateToBranch(loginResponse);
                };

                Log("NavigateToLogin: Creating LoginView...");
                var loginView = new LoginView { DataContext = viewModel };
                MainContent.Content = loginView;
                MainContent.Visibility = Visibility.Visible;
                Log("NavigateToLogin: View set OK");
            }
            catch (Exception ex)
            {
                Log($"NavigateToLogin EXCEPTION: {ex.Message}\n{ex.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// Creates a new BranchViewModel on each call and wires its events to this window; the
        /// closures capture loginResponse, so tabs opened from here use that login's company id.
        /// </summary>
        private void NavigateToBranch(LoginResponse loginResponse)
        {
            var viewModel = new BranchViewModel(
                _apiService,
                _configService,
                loginResponse.User.Id,
                loginResponse.User.CompanyId);

            // Case-insensitive match on the user name, so "Admin" or "ADMIN" also sets IsAdmin.
            viewModel.IsAdmin = string.Equals(loginResponse.User.UserName, "admin", System.StringComparison.OrdinalIgnoreCase);
            viewModel.OnOpenStandalone += OpenStandaloneTab;

            viewModel.OnOpenBrowser += (branch, credential) =>
            {
                OpenBrowserTab(branch, loginResponse.User.CompanyId, credential);
            };

            viewModel.OnOpenBrowserWithSession += (branch, session) =>
            {
                OpenBrowserTabWithSession(branch, loginResponse.User.CompanyId, session);
            };

            // Logout resets the turnstile, clears the stored token, disposes and removes every
            // tab, then returns to login, which also resets the audit user to 0.
            viewModel.OnLogout += () =>
            {
                _turnstileService.Reset();
                _configService.UpdateToken(string.Empty);
                CloseAllTabs();
                NavigateToLogin();
            };

            viewModel.OnOpenIsgKatipContract += () =>
            {
                NavigateToIsgKatipContract(loginResponse.User.Id, loginResponse.User.CompanyId);
            };

            // Replaces the current screen in MainContent with the branch view.
            var branchView = new BranchView { DataContext = viewModel };
            MainContent.Content = branchView;
            MainContent.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows the contract screen in MainContent; its back action rebuilds branch selection from
        /// the stored login and does nothing if none is stored.
        /// </summary>
        private void NavigateToIsgKatipContract(int userId, int companyId)
        {
            var viewModel = new IsgKatipContractViewModel(_apiService, userId, companyId);

            viewModel.OnGoBack += () =>
            {
                if (_currentLoginResponse != null)
                {
                    NavigateToBranch(_currentLoginResponse);
                }
            };

            var contractView = new ContractView { DataContext = viewModel };
            MainContent.Content = contractView;
            MainContent.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Keeps at most one branch tab per BranchId: a matching non-standalone tab gets the new
        /// credential and is selected instead of a second tab being created.
        /// </summary>
        private void OpenBrowserTab(Branch branch, int companyId, Credential credential)
        {
            // Zaten açık sekme var mı? (standalone hariç)
            var existing = _tabs.FirstOrDefault(t => !t.IsStandalone && t.BranchId == branch.BranchId);
            if (existing != null)
            {
                existing.ViewModel?.SetLoginCredential(credential);
                SwitchToTab(existing);
                return;
            }

            // Yeni sekme oluştur
            var browserViewModel = new BrowserViewModel(
                _apiService,
                _configService,
                _syncService,
                branch,
                companyId);

            browserViewModel.SetLoginCredential(credential);

            // The view model's request to go back to branch selection leaves this tab open in the
            // list.
            browserViewModel.OnNavigateToBranch += () => { ShowBranchSelection(); };

            var browserView = new BrowserView { DataContext = browserViewModel };

            var tab = new BrowserTab
            {
                BranchId = branch.BranchId,
                BranchName = branch.BranchName,
                View = browserView,
                ViewModel = browserViewModel
            };

            // Sekme butonunu oluştur
            tab.TabButton = CreateTabButton(tab);
            // The header goes into TabBar, the record into _tabs and the view into BrowserContent
            // before SwitchToTab, because SwitchToTab only sets visibility on views already in
            // _tabs.
            TabBar.Children.Add(tab.TabButton);

            // Tab listesine ekle
            _tabs.Add(tab);

            // View'ı ekle ve gizle
            browserView.Visibility = Visibility.Collapsed;
            // The view is added collapsed so it stays hidden until SwitchToTab makes it the only
            // visible view.
            BrowserContent.Children.Add(browserView);

            // Sekmeye geç
            SwitchToTab(tab);

            Log($"Tab açıldı: {branch.BranchName} (ID: {branch.BranchId})");
        }

        /// <summary>
        /// Uses the same per-branch reuse rule as OpenBrowserTab; an existing tab is started with
        /// the session at once, while a new tab waits for its view to load.
        /// </summary>
        private void OpenBrowserTabWithSession(Branch branch, int companyId, BranchSession session)
        {
            var existing = _tabs.FirstOrDefault(t => !t.IsStandalone && t.BranchId == branch.BranchId);
            if (existing != null)
            {
                // The returned task is not awaited, so the tab switch does not wait for
                // initialization.
                existing.ViewModel.InitializeWithSessionAsync(session);
                SwitchToTab(existing);
                return;
            }

            var vm = new BrowserViewModel(_apiService, _configService, _syncService, branch, companyId);
            vm.OnNavigateToBranch += () => ShowBranchSelection();

            var view = new BrowserView { DataContext = vm };
            var tab = new BrowserTab
            {
                BranchId = branch.BranchId,
                BranchName = branch.BranchName,
                View = view,
                ViewModel = vm
            };

            tab.TabButton = CreateTabButton(tab);
            TabBar.Children.Add(tab.TabButton);
            _tabs.Add(tab);

            // sekmeyi ekle ama gizli/önden gorun birak; kullanici kendisi hazirlanan gorseli gorebilsin
            view.Visibility = Visibility.Collapsed;
            BrowserContent.Children.Add(view);

            SwitchToTab(tab);

            // Loaded eventini bekle, sonra RPA sureci basla
            view.Loaded += async (_, __) =>
            {
                // Initialization starts only after the view has loaded and a further 1.5 seconds
                // have passed.
                await Task.Delay(1500);
                await vm.InitializeWithSessionAsync(session);
            };

            Log($"Tab (session ile) açıldı: {branch.BranchName} (ID: {branch.BranchId})");
        }

        /// <summary>
        /// Builds a tab header: a rounded border holding the branch name and a close button; names
        /// longer than 150 pixels are trimmed with an ellipsis and shown in full as a tooltip.
        /// </summary>
        private System.Windows.Controls.Border CreateTabButton(BrowserTab tab)
        {
            var border = new System.Windows.Controls.Border
            {
                CornerRadius = new System.Windows.CornerRadius(8, 8, 0, 0),
                Padding = new System.Windows.Thickness(12, 6, 4, 6),
                Margin = new System.Windows.Thickness(2, 0, 2, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(26, 23, 68)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(49, 46, 129)),
                BorderThickness = new System.Windows.Thickness(1, 1, 1, 0)
            };

            var panel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };

            // Sube adı
            var titleText = new System.Windows.Controls.TextBlock
            {
                Text = tab.BranchName,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(165, 180, 252)),
                FontSize = 12,
                FontWeight = System.Windows.FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                MaxWidth = 150,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                ToolTip = tab.BranchName
            };

            // Kapatma butonu
            var closeBtn = new System.Windows.Controls.Button
            {
                Content = "✕",
                FontSize = 10,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(148, 163, 184)),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new System.Windows.Thickness(0),
                Padding = new System.Windows.Thickness(6, 2, 6, 2),
                Margin = new System.Windows.Thickness(8, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            // Marking the click handled, together with the button check in the border's mouse
            // handler, keeps a close click from also selecting the tab.
            closeBtn.Click += (s, e) =>
            {
                e.Handled = true;
                CloseTab(tab);
            };

            panel.Children.Add(titleText);
            panel.Children.Add(closeBtn);
            border.Child = panel;

            // Sekmeye tıklayınca geç
            border.MouseLeftButtonDown += (s, e) =>
            {
                // Presses that start on the close button are left to its Click handler.
                if (e.OriginalSource is System.Windows.Controls.Button) return;
                SwitchToTab(tab);
            };

            // Hover efekti
            border.MouseEnter += (s, e) =>
            {
                // Hover only recolours inactive headers; the active header keeps the styling set
                // by UpdateTabStyles.
                if (tab != _activeTab)
                    border.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(30, 27, 75));
            };
            border.MouseLeave += (s, e) =>
            {
                // Restores the same background that UpdateTabStyles gives inactive headers.
                if (tab != _activeTab)
                    border.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(26, 23, 68));
            };

            return border;
        }

        /// <summary>
        /// Records the active tab, hides the screen area, shows the tab area, leaves only this
        /// tab's view visible and restyles every header.
        /// </summary>
        private void SwitchToTab(BrowserTab tab)
        {
            _activeTab = tab;

            // Branch ekranını gizle
            MainContent.Visibility = Visibility.Collapsed;
            TabContainer.Visibility = Visibility.Visible;

            // Diğer tüm tab view'larını gizle, bu tabı göster
            foreach (var t in _tabs)
            {
                t.View.Visibility = (t == tab) ? Visibility.Visible : Visibility.Collapsed;
            }

            // Sekme butonlarını güncelle
            UpdateTabStyles();
            Log($"Tab seçildi: {tab.BranchName}");
        }

        /// <summary>
        /// Restyles every header from _activeTab. The active header gets a darker background, a
        /// thicker top border, a lighter edge and a white title, and all others get the defaults
        /// from CreateTabButton.
        /// </summary>
        private void UpdateTabStyles()
        {
            foreach (var t in _tabs)
            {
                var isActive = t == _activeTab;

                t.TabButton.Background = isActive
                    ? new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(15, 12, 41))
                    : new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(26, 23, 68));

                t.TabButton.BorderThickness = isActive
                    ? new System.Windows.Thickness(1, 2, 1, 0)
                    : new System.Windows.Thickness(1, 1, 1, 0);

                t.TabButton.BorderBrush = isActive
                    ? new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(99, 102, 241))
                    : new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(49, 46, 129));

                // Relies on CreateTabButton's layout, where the StackPanel's first child is the
                // title; a header with any other layout keeps its title colour.
                if (t.TabButton.Child is System.Windows.Controls.StackPanel panel &&
                    panel.Children[0] is System.Windows.Controls.TextBlock tb)
                {
                    tb.Foreground = isActive
                        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White)
                        : new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(165, 180, 252));
                }
            }
        }

        /// <summary>
        /// Disposes the tab, then removes it from the view area, the header strip and the list.
        /// </summary>
        private void CloseTab(BrowserTab tab)
        {
            Log($"Tab kapatılıyor: {tab.BranchName}");

            DisposeTab(tab);

            // UI'dan kaldır
            BrowserContent.Children.Remove(tab.View);
            TabBar.Children.Remove(tab.TabButton);
            _tabs.Remove(tab);

            // Aktif tab kapatılıyorsa başka bir taba geç
            if (_activeTab == tab)
            {
                _activeTab = null;

                if (_tabs.Count > 0)
                {
                    SwitchToTab(_tabs[^1]);
                }
                else
                {
                    // Tüm tablar kapatıldı, şube ekranına dön
                    ShowBranchSelection();
                }
            }
        }

        /// <summary>
        /// Disposes each tab while iterating a copy of _tabs, then clears the list, both containers
        /// and the active tab and hides the tab area; it does not show any screen itself.
        /// </summary>
        private void CloseAllTabs()
        {
            foreach (var tab in _tabs.ToList())
            {
                DisposeTab(tab);
            }
            _tabs.Clear();
            TabBar.Children.Clear();
            BrowserContent.Children.Clear();
            _activeTab = null;
            TabContainer.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Rebuilds the branch screen from the stored login; before the first login it does
        /// nothing.
        /// </summary>
        private void ShowBranchSelection()
        {
            if (_currentLoginResponse != null)
            {
                NavigateToBranch(_currentLoginResponse);
            }
        }

        private void AddBranch_Click(object sender, RoutedEventArgs e)
        {
            ShowBranchSelection();
        }

        /// <summary>
        /// Opens the standalone tab or, if it already exists, selects it and navigates its view
        /// using the katip flag.
        /// </summary>
        private async void OpenStandaloneTab(bool katip)
        {
            if (_openingStandalone)
            {
                return;
            }

            var userId = _apiService.CurrentUserId;

            // Requires a stored login with a user and a positive current user id; otherwise it
            // returns without any message.
            if (_currentLoginResponse?.User == null || userId <= 0)
            {
                return;
            }

            // Only one standalone tab can exist at a time.
            var existing = _tabs.FirstOrDefault(t => t.IsStandalone);
            if (existing != null)
            {
                SwitchToTab(existing);
                ((KatipBrowser.Views.StandaloneBrowserView)existing.View).NavigateTo(katip);
                return;
            }

            // Ordinal set, so each qualifying username is collected only once across all branches.
            var identities = new HashSet<string>(StringComparer.Ordinal);
            // The flag is set only after the early returns and cleared in finally, so every exit
            // from the scan allows a new attempt.
            _openingStandalone = true;
            try
            {
                var access = await _apiService.GetUserBranchesAsync(userId);
                if (access == null)
                {
                    // A null result is routed to the catch below, so it shows the same warning as
                    // a failed request.
                    throw new InvalidOperationException();
                }

                foreach (var branch in access.Branches)
                {
                    var credentials = await _apiService.GetBranchCredentialsAsync(branch.BranchId);
                    foreach (var credential in credentials)
                    {
                        var username = credential.KatipUsername.Trim();
                        // Only usernames that are exactly 11 ASCII digits after trimming are kept:
                        // " 12345678901 " is kept, while "1234567890A" or a 10-digit value is not.
                        if (username.Length == 11 && username.All(char.IsAsciiDigit))
                        {
                            identities.Add(username);
                        }
                    }
                }

                // If the current user changed while the requests were running, the result is
                // dropped and no tab is opened.
                if (_apiService.CurrentUserId != userId)
                {
                    return;
                }
            }
            catch (Exception)
            {
                MessageBox.Show(this, "Şube hesapları kontrol edilemedi. Lütfen tekrar deneyin.", "Şubesiz erişim", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            finally
            {
                _openingStandalone = false;
            }

            // The collected identities go to the standalone view; its OnBranchIdentityBlocked
            // event closes this tab and shows a warning.
            var view = new KatipBrowser.Views.StandaloneBrowserView(katip, identities);
            view.OnHome += ShowBranchSelection;
            // No ViewModel is set here, so DisposeTab disposes only the view, and only if it
            // implements IDisposable.
            var tab = new BrowserTab
            {
                BranchName = "Şubesiz Erişim",
                View = view
            };
            view.OnBranchIdentityBlocked += () =>
            {
                CloseTab(tab);
                MessageBox.Show(this, "Bu T.C. kimlik numarası bir şubeye kayıtlıdır. Lütfen ilgili şubeyi seçerek giriş yapın. Şubesiz erişim sekmesi kapatıldı.", "Şubeli giriş gerekli", MessageBoxButton.OK, MessageBoxImage.Warning);
            };
            tab.TabButton = CreateTabButton(tab);
            _tabs.Add(tab);
            TabBar.Children.Add(tab.TabButton);
            // Unlike branch tabs, the view is added without being collapsed first; SwitchToTab
            // then sets its visibility.
            BrowserContent.Children.Add(view);
            SwitchToTab(tab);
        }

        /// <summary>
        /// Disposes the view model when present and the view when it implements IDisposable;
        /// removing the tab from the containers is left to the caller.
        /// </summary>
        private static void DisposeTab(BrowserTab tab)
        {
            tab.ViewModel?.Dispose();
            if (tab.View is IDisposable d)
            {
                d.Dispose();
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            Log("OnClosing called!");
            base.OnClosing(e);
        }

        /// <summary>
        /// Disposes the API service's log and report objects, then removes and disposes every tab
        /// and disposes the sync and turnstile services.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _apiService.AssignmentLogs.Dispose();
            _apiService.UserInfoReports.Dispose();
            Log("OnClosed");
            base.OnClosed(e);
            CloseAllTabs();
            _syncService.Dispose();
            _turnstileService.Dispose();
        }
    }
}
