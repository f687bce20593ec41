/*
 * Drives a WPF branch screen: it loads the user's active branches, restores or picks a selection,
 * and for the selected branch fetches its login credential, newest backup codes and saved-session
 * status. Choosing a branch in SelectedBranch starts LoadBranchDataAsync, which ends by calling
 * CheckSavedSessionAsync, so every load runs in that fixed order. Because loads can overlap when
 * the selection changes quickly, each step after an await checks that the branch is still selected
 * before writing any shared field. Browser, logout and standalone actions do no navigation
 * themselves; they raise events that the hosting view handles.
 */
using KatipBrowser.Helpers;
using KatipBrowser.Models;
using KatipBrowser.Services;
using System.Collections.ObjectModel;

namespace KatipBrowser.ViewModels
{
    /// <summary>
    /// View model for one signed-in user within one company; both ids are fixed at construction.
    /// </summary>
    public class BranchViewModel : BaseViewModel
    {
        private readonly ApiService _apiService;
        private readonly ConfigService _configService;
        private readonly SessionService _sessionService;
        /// <summary>
        /// Sent to GetUserBranchesAsync when branches load; _companyId is stored here but is not
        /// read anywhere in this class.
        /// </summary>
        private readonly int _userId;
        private readonly int _companyId;

        /// <summary>
        /// Replaced as a whole on the UI thread rather than changed item by item.
        /// </summary>
        private ObservableCollection<Branch> _branches = new();
        private Branch? _selectedBranch;
        private string _tcKimlik = string.Empty;
        private string _edevletPassword = string.Empty;
        private ObservableCollection<BackupCode> _backupCodes = new();
        private string _statusMessage = string.Empty;
        /// <summary>
        /// Status colours are hex strings; in this class green "#4ade80" follows success and red
        /// "#f87171" follows errors.
        /// </summary>
        private string _statusColor = "#94a3b8";
        private bool _isLoading;
        private bool _hasCredential;
        /// <summary>
        /// Id of the credential loaded for the current branch, or 0 when none is known; it decides
        /// between update and create on save.
        /// </summary>
        private int _credentialId;
        private bool _hasSavedSession;
        private string _sessionInfo = string.Empty;
        private bool _isAdmin;

        public ObservableCollection<Branch> Branches
        {
            get => _branches;
            set => SetProperty(ref _branches, value);
        }

        public Branch? SelectedBranch
        {
            get => _selectedBranch;
            set
            {
                // Only a real change to a non-null branch starts a load, so setting the same
                // branch again or clearing it does nothing; the task is not awaited.
                if (SetProperty(ref _selectedBranch, value) && value != null)
                {
                    _ = LoadBranchDataAsync(value.BranchId);
                }
            }
        }

        public string TcKimlik
        {
            get => _tcKimlik;
            set => SetProperty(ref _tcKimlik, value);
        }

        public string EdevletPassword
        {
            get => _edevletPassword;
            set => SetProperty(ref _edevletPassword, value);
        }

        public ObservableCollection<BackupCode> BackupCodes
        {
            get => _backupCodes;
            set => SetProperty(ref _backupCodes, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public string StatusColor
        {
            get => _statusColor;
            set => SetProperty(ref _statusColor, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public bool HasCredential
        {
            get => _hasCredential;
            set => SetProperty(ref _hasCredential, value);
        }

        public bool HasSavedSession
        {
            get => _hasSavedSession;
            set => SetProperty(ref _hasSavedSession, value);
        }

        public string SessionInfo
        {
            get => _sessionInfo;
            set => SetProperty(ref _sessionInfo, value);
        }

        public bool IsAdmin
        {
            get => _isAdmin;
            set => SetProperty(ref _isAdmin, value);
        }

        public AsyncRelayCommand SaveCredentialCommand { get; }
        public AsyncRelayCommand OpenBrowserCommand { get; }
        public AsyncRelayCommand OpenWithSessionCommand { get; }
        public RelayCommand LogoutCommand { get; }
        public RelayCommand OpenIsgKatipCommand { get; }
        public RelayCommand OpenStandaloneEDevletCommand { get; }
        public RelayCommand OpenStandaloneKatipCommand { get; }

        /// <summary>
        /// Raised with false by the e-Devlet command and with true by the Katip command.
        /// </summary>
        public event Action<bool>? OnOpenStandalone;
        public event Action<Branch, Credential?>? OnOpenBrowser;
        public event Action<Branch, BranchSession>? OnOpenBrowserWithSession;
        public event Action? OnLogout;
        public event Action? OnOpenIsgKatipContract;

        public BranchViewModel(ApiService apiService, ConfigService configService, int userId, int companyId)
        {
            _apiService = apiService;
            _configService = configService;
            // The session service is created here rather than injected, so every instance has its
            // own.
            _sessionService = new SessionService();
            _userId = userId;
            _companyId = companyId;

            // Most actions are disabled while IsLoading is true or no branch is selected; opening
            // with a session also needs HasSavedSession.
            SaveCredentialCommand = new AsyncRelayCommand(ExecuteSaveCredential, () => !IsLoading && SelectedBranch != null);
            OpenBrowserCommand = new AsyncRelayCommand(ExecuteOpenBrowser, () => !IsLoading && SelectedBranch != null);
            OpenWithSessionCommand = new AsyncRelayCommand(ExecuteOpenWithSession, () => !IsLoading && SelectedBranch != null && HasSavedSession);
            LogoutCommand = new RelayCommand(() => OnLogout?.Invoke());
            OpenIsgKatipCommand = new RelayCommand(() => OnOpenIsgKatipContract?.Invoke());
            OpenStandaloneEDevletCommand = new RelayCommand(() => OnOpenStandalone?.Invoke(false));
            OpenStandaloneKatipCommand = new RelayCommand(() => OnOpenStandalone?.Invoke(true));

            // Load branches on startup
            LoadBranchesAsync();
        }

        /// <summary>
        /// Runs from the constructor without being awaited, so the constructor returns before
        /// branches arrive.
        /// </summary>
        private async Task LoadBranchesAsync()
        {
            IsLoading = true;
            StatusMessage = "Şubeler yükleniyor...";

            try
            {
                var response = await _apiService.GetUserBranchesAsync(_userId);
                if (response?.Branches != null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Inactive branches are dropped; the collection is swapped on the WPF
                        // dispatcher thread that owns bound collections.
                        Branches = new ObservableCollection<Branch>(response.Branches.Where(b => b.IsActive));
                    });

                    // Restores the previously chosen branch if it is still in the active list; an
                    // id of 0 or less means none was stored.
                    var config = _configService.Load();
                    if (config.LastSelectedBranchId > 0)
                    {
                        var lastBranch = Branches.FirstOrDefault(b => b.BranchId == config.LastSelectedBranchId);
                        if (lastBranch != null)
                        {
                            SelectedBranch = lastBranch;
                        }
                    }

                    // Falls back to the first branch, e.g. when the stored id belonged to a branch
                    // that is now inactive.
                    if (SelectedBranch == null && Branches.Count > 0)
                    {
                        SelectedBranch = Branches[0];
                    }

                    StatusMessage = $"{Branches.Count} şube yüklendi";
                    StatusColor = "#4ade80";
                }
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "⚠️ Oturum süresi dolmuş. Tekrar giriş yapılıyor...";
                StatusColor = "#f87171";
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    OnLogout?.Invoke();
                });
            }
            catch (Exception ex)
            {
                StatusMessage = $"Şube yükleme hatası: {ex.Message}";
                StatusColor = "#f87171";
            }
            finally
            {
                // When a branch got selected, LoadBranchDataAsync is already running and clears
                // IsLoading itself, so it is only cleared here when nothing was selected.
                if (SelectedBranch == null) IsLoading = false;
            }
        }

        /// <summary>
        /// Clears the credential fields first so the previous branch's login never shows beside the
        /// new branch while the fetch is pending.
        /// </summary>
        private async Task LoadBranchDataAsync(int branchId)
        {
            IsLoading = true;
            TcKimlik = string.Empty;
            EdevletPassword = string.Empty;
            _credentialId = 0;
            HasCredential = false;

            try
            {
                // Credential
                var credentials = await _apiService.GetBranchCredentialsAsync(branchId);
                // If the user picked another branch during the await, this result is stale and the
                // newer load owns the fields, so it stops.
                if (SelectedBranch?.BranchId != branchId) return;
                if (credentials.Count > 0)
                {
                    // Only the first listed credential is used; its full record is fetched by id
                    // to obtain the username and password.
                    var cred = credentials[0];
                    var fullCred = await _apiService.GetCredentialAsync(cred.Id);
                    if (SelectedBranch?.BranchId != branchId) return;
                    if (fullCred != null)
                    {
                        TcKimlik = fullCred.KatipUsername;
                        EdevletPassword = fullCred.KatipPassword;
                        _credentialId = fullCred.Id;
                        HasCredential = true;
                    }
                }
                else
                {
                    TcKimlik = string.Empty;
                    EdevletPassword = string.Empty;
                    _credentialId = 0;
                    HasCredential = false;
                }

                // Backup codes
                var codes = await _apiService.GetBranchBackupCodesAsync(branchId);
                if (SelectedBranch?.BranchId != branchId) return;
                // Keeps the eight highest ids, e.g. ids 1 to 10 give 10, 9, 8, 7, 6, 5, 4, 3.
                var last8 = codes.OrderByDescending(c => c.Id).Take(8).ToList();
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    BackupCodes = new ObservableCollection<BackupCode>(last8);
                });

                // Stores the branch through the config service; LoadBranchesAsync restores its
                // selection from config.LastSelectedBranchId.
                _configService.UpdateBranch(branchId);

                // Check for saved session
                await CheckSavedSessionAsync(branchId);
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "⚠️ Oturum süresi dolmuş. Tekrar giriş yapılıyor...";
                StatusColor = "#f87171";
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    OnLogout?.Invoke();
                });
            }
            catch (Exception ex)
            {
                StatusMessage = $"Veri yükleme hatası: {ex.Message}";
                StatusColor = "#f87171";
            }
            finally
            {
                // A stale load leaves IsLoading set because the load for the newer branch is still
                // running and will clear it.
                if (SelectedBranch?.BranchId == branchId) IsLoading = false;
            }
        }

        /// <summary>
        /// Sets HasSavedSession and SessionInfo, checking the API first and the local session file
        /// second; any failure resets both.
        /// </summary>
        private async Task CheckSavedSessionAsync(int branchId)
        {
            try
            {
                // Priority 1: Check API for saved session
                try
                {
                    var checkResult = await _apiService.CheckBranchSessionExistsAsync(branchId);
                    if (SelectedBranch?.BranchId != branchId) return;
                    if (checkResult != null && checkResult.Exists)
                    {
                        HasSavedSession = true;
                        // A missing SavedAt counts as now, giving an age of zero and "0 dk önce".
                        var age = DateTime.Now - (checkResult.SavedAt ?? DateTime.Now);
                        // Age picks one unit: 40 minutes gives "40 dk önce", 90 minutes has
                        // TotalHours 1.5 and gives "1 saat önce", 30 hours gives "1 gün önce".
                        var ageStr = age.TotalHours < 1 ? $"{age.Minutes} dk önce" : 
                                     age.TotalDays < 1 ? $"{age.Hours} saat önce" : $"{age.Days} gün önce";
                        SessionInfo = $"📋 Kayıtlı oturum var - API ({ageStr}, Token: {(checkResult.HasKatipToken ? "✓" : "✗")})";
                        return;
                    }
                }
                catch
                {
                    // API check failed, try local file
                }
                // Reached when the API reports no session or its call throws; the branch check is
                // repeated because the API call may have taken time.
                if (SelectedBranch?.BranchId != branchId) return;

                // Priority 2: Check local file
                HasSavedSession = _sessionService.HasSavedSession(branchId);

                if (HasSavedSession)
                {
                    // The local file can exist yet fail to load as a session, in which case the
                    // flag set above is reverted.
                    var session = await _sessionService.LoadFromFileAsync(branchId);
                    if (SelectedBranch?.BranchId != branchId) return;
                    if (session != null)
                    {
                        var age = DateTime.Now - session.SavedAt;
                        var ageStr = age.TotalHours < 1 ? $"{age.Minutes} dk önce" : 
                                     age.TotalDays < 1 ? $"{age.Hours} saat önce" : $"{age.Days} gün önce";
                        SessionInfo = $"📋 Kayıtlı oturum var - Lokal ({ageStr}, {session.Cookies.Count} çerez, Token: {(!string.IsNullOrEmpty(session.KatipToken) ? "✓" : "✗")})";
                    }
                    else
                    {
                        HasSavedSession = false;
                        SessionInfo = string.Empty;
                    }
                }
                else
                {
                    SessionInfo = string.Empty;
                }
            }
            catch
            {
                HasSavedSession = false;
                SessionInfo = string.Empty;
            }
        }

        /// <summary>
        /// Saves the typed username and password for the selected branch, updating the known
        /// credential or creating a new one.
        /// </summary>
        private async Task ExecuteSaveCredential()
        {
            if (SelectedBranch == null) return;

            IsLoading = true;
            StatusMessage = "Credential kaydediliyor...";

            try
            {
                var request = new CredentialRequest
                {
                    BranchId = SelectedBranch.BranchId,
                    KatipUsername = TcKimlik,
                    KatipPassword = EdevletPassword
                };

                if (HasCredential && _credentialId > 0)
                {
                    await _apiService.UpdateCredentialAsync(_credentialId, request);
                }
                else
                {
                    await _apiService.CreateCredentialAsync(request);
                    // Creation does not give back the new id here, so the branch's credential list
                    // is refetched and its first entry's id taken, or 0 if the list is empty.
                    _credentialId = (await _apiService.GetBranchCredentialsAsync(request.BranchId)).FirstOrDefault()?.Id ?? 0;
                }

                HasCredential = true;
                StatusMessage = "Credential başarıyla kaydedildi";
                StatusColor = "#4ade80";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Kaydetme hatası: {ex.Message}";
                StatusColor = "#f87171";
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Fetches the selected branch's full credential and asks the view to open a browser with
        /// it, or with null when no credential is saved.
        /// </summary>
        private async Task ExecuteOpenBrowser()
        {
            // Şubeyi async öncesi yakala
            var branch = SelectedBranch;
            if (branch == null) return;

            // Branch and credential id are captured before awaiting so a selection change during
            // the fetch cannot mix two branches.
            var credentialId = _credentialId;

            Credential? credential = null;

            try
            {
                IsLoading = true;

                if (HasCredential && credentialId > 0)
                {
                    credential = await _apiService.GetCredentialAsync(credentialId);
                }

                // The credential id may still refer to another branch if a load for the new
                // selection has not finished; a mismatch cancels the open.
                if (credential != null && credential.BranchId != branch.BranchId)
                {
                    StatusMessage = "Şube bilgileri değişti. Şubeyi yeniden seçin.";
                    return;
                }

                OnOpenBrowser?.Invoke(branch, credential);
            }
            catch
            {
                // Any fetch failure only sets a message; StatusColor keeps its previous value.
                StatusMessage = "Şubenin giriş bilgileri alınamadı. Tekrar deneyin.";
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Opens the browser with a saved session, loading it from the API first and from the local
        /// file if that fails or returns nothing.
        /// </summary>
        private async Task ExecuteOpenWithSession()
        {
            var branch = SelectedBranch;
            if (branch == null) return;

            BranchSession? session = null;

            // Priority 1: Load from API
            try
            {
                // Errors from the API load are swallowed so the local file is still tried.
                session = await _sessionService.LoadFromApiAsync(branch.BranchId, _apiService);
            }
            catch
            {
                // API failed, will try local
            }

            // Priority 2: Load from local file
            if (session == null)
            {
                session = await _sessionService.LoadFromFileAsync(branch.BranchId);
            }

            if (session == null)
            {
                StatusMessage = "⚠️ Kayıtlı oturum bulunamadı! (API + Lokal)";
                StatusColor = "#f87171";
                // Clearing the flag makes the CanExecute predicate of OpenWithSessionCommand
                // return false until a later check finds a session.
                HasSavedSession = false;
                return;
            }

            // The captured branch is passed, so a selection change during the loads does not
            // redirect the session to another branch.
            OnOpenBrowserWithSession?.Invoke(branch, session);
        }
    }
}
