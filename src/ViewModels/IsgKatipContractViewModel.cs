/*
 * Drives a contract-creation screen. The user picks a branch, and the view model finds a saved
 * token for it, loads the contract types and the ongoing contracts with that token, and lets the
 * user check SgkDetsisNo and HekimTc before creating one contract after a confirmation dialog.
 * Selecting a branch is the entry point: it clears the token and both lists, and the validation,
 * creation and refresh steps check _isgApi.HasToken first. Async loads capture SelectedBranch
 * before awaiting and drop their result if the branch changed meanwhile. IsProcessing blocks
 * branch changes while a creation runs, and each creation's start and final state are written to
 * the assignment log queue.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using KatipBrowser.Helpers;
using KatipBrowser.Models;
using KatipBrowser.Services;

namespace KatipBrowser.ViewModels
{
    public class IsgKatipContractViewModel : BaseViewModel
    {
        /// <summary>
        /// The ISG client and the session loader are created by this view model, not passed in. The
        /// single _isgApi instance keeps the token set by LoadTokenForBranchAsync for all its later
        /// calls.
        /// </summary>
        private readonly IsgKatipApiService _isgApi;
        private readonly SessionService _sessionService;
        private readonly ApiService _apiService;

        private ObservableCollection<BusinessInteractionConfig> _sozlesmeTurleri = new();
        private ObservableCollection<Branch> _branches = new();
        private BusinessInteractionConfig? _selectedSozlesmeTuru;
        private Branch? _selectedBranch;
        private string _tokenStatus = "Token seçilmedi";
        private string _sgkDetsisNo = string.Empty;
        private string _hekimTc = string.Empty;
        /// <summary>
        /// This is the default tip value. The confirmation dialog shows one label for "5000" and
        /// the other label for any other value, including this default.
        /// </summary>
        private string _selectedTip = "5001";
        /// <summary>
        /// The value is kept as text and passed unparsed to CreateSozlesmeAsync as calismaSuresiDk;
        /// the dialog shows it followed by "dk".
        /// </summary>
        private string _calismaSuresi = "1440";
        private string _isyeriDogrulamaResult = string.Empty;
        private string _hekimDogrulamaResult = string.Empty;
        private string _statusMessage = "Hazır";
        private string _statusColor = "#818cf8";
        private bool _isLoading;
        /// <summary>
        /// This is true only while CreateSozlesmeAsync is past its confirmation dialog. It blocks
        /// branch changes and a second creation.
        /// </summary>
        private bool _isProcessing;
        private ObservableCollection<string> _progressLogs = new();
        private ObservableCollection<SozlesmeSurecRow> _ongoingSozlesmeler = new();

        /// <summary>
        /// Exposes the ApiService queue itself, the same one that RecordAsync in
        /// CreateSozlesmeAsync writes to.
        /// </summary>
        public AssignmentLogQueue AssignmentLog => _apiService.AssignmentLogs;

        // ── Properties ──
        public ObservableCollection<BusinessInteractionConfig> SozlesmeTurleri
        {
            get => _sozlesmeTurleri;
            set => SetProperty(ref _sozlesmeTurleri, value);
        }

        public BusinessInteractionConfig? SelectedSozlesmeTuru
        {
            get => _selectedSozlesmeTuru;
            set => SetProperty(ref _selectedSozlesmeTuru, value);
        }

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
                // While a creation runs, a new selection is ignored without raising a change, so
                // the branch and token used by that creation stay in place.
                if (IsProcessing)
                    return;

                // A token load starts only when SetProperty reports a change and the new value is
                // not null. The task is not awaited, so the setter returns at once, and failures
                // inside the load's try block appear in TokenStatus.
                if (SetProperty(ref _selectedBranch, value) && value != null)
                {
                    _ = LoadTokenForBranchAsync(value.BranchId);
                }
            }
        }

        public string TokenStatus
        {
            get => _tokenStatus;
            set => SetProperty(ref _tokenStatus, value);
        }

        public string SgkDetsisNo
        {
            get => _sgkDetsisNo;
            set => SetProperty(ref _sgkDetsisNo, value);
        }

        public string HekimTc
        {
            get => _hekimTc;
            set => SetProperty(ref _hekimTc, value);
        }

        public string SelectedTip
        {
            get => _selectedTip;
            set => SetProperty(ref _selectedTip, value);
        }

        public string CalismaSuresi
        {
            get => _calismaSuresi;
            set => SetProperty(ref _calismaSuresi, value);
        }

        public string IsyeriDogrulamaResult
        {
            get => _isyeriDogrulamaResult;
            set => SetProperty(ref _isyeriDogrulamaResult, value);
        }

        public string HekimDogrulamaResult
        {
            get => _hekimDogrulamaResult;
            set => SetProperty(ref _hekimDogrulamaResult, value);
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

        public bool IsProcessing
        {
            get => _isProcessing;
            set => SetProperty(ref _isProcessing, value);
        }

        public ObservableCollection<string> ProgressLogs
        {
            get => _progressLogs;
            set => SetProperty(ref _progressLogs, value);
        }

        public ObservableCollection<SozlesmeSurecRow> OngoingSozlesmeler
        {
            get => _ongoingSozlesmeler;
            set => SetProperty(ref _ongoingSozlesmeler, value);
        }

        public AsyncRelayCommand ValidateIsyeriCommand { get; }
        public AsyncRelayCommand ValidateHekimCommand { get; }
        public AsyncRelayCommand CreateSozlesmeCommand { get; }
        public AsyncRelayCommand RefreshOngoingCommand { get; }
        public RelayCommand GoBackCommand { get; }
        public event Action? OnGoBack;

        public IsgKatipContractViewModel(ApiService apiService, int userId, int companyId)
        {
            _apiService = apiService;
            _isgApi = new IsgKatipApiService();
            _sessionService = new SessionService();

            // These commands have no can-execute condition; each method checks its own inputs and
            // the token itself.
            ValidateIsyeriCommand = new AsyncRelayCommand(ValidateIsyeriAsync);
            ValidateHekimCommand = new AsyncRelayCommand(ValidateHekimAsync);
            CreateSozlesmeCommand = new AsyncRelayCommand(CreateSozlesmeAsync);
            RefreshOngoingCommand = new AsyncRelayCommand(RefreshOngoingAsync);
            GoBackCommand = new RelayCommand(() => OnGoBack?.Invoke());

            // Branch loading starts without being awaited, so the constructor returns before
            // Branches is filled.
            _ = InitializeAsync(userId);
        }

        private async System.Threading.Tasks.Task InitializeAsync(int userId)
        {
            IsLoading = true;
            StatusMessage = "Şubeler yükleniyor...";

            try
            {
                var response = await _apiService.GetUserBranchesAsync(userId);

                if (response?.Branches != null)
                {
                    // Branches is refilled in place on the dispatcher thread, keeping only
                    // branches whose IsActive is true.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Branches.Clear();
                        foreach (var branch in response.Branches.Where(b => b.IsActive))
                        {
                            Branches.Add(branch);
                        }
                    });
                }

                // This prompt and its color are set whenever no exception occurred, even when the
                // response or its Branches was null and the list stayed as it was.
                StatusMessage = "Şube seçin ve sözleşme türlerini yükleyin";
                StatusColor = "#4ade80";
            }
            catch (Exception ex)
            {
                StatusMessage = "Yükleme hatası: " + ex.Message;
                StatusColor = "#f87171";
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async System.Threading.Tasks.Task LoadTokenForBranchAsync(int branchId)
        {
            TokenStatus = "🔄 Token aranıyor...";
            // The old token is cleared before any await, so HasToken is false and the validation,
            // creation and refresh steps stop early until the new branch's token is found. Both
            // lists are emptied so they never show data from the previous branch.
            _isgApi.SetToken(string.Empty);
            SelectedSozlesmeTuru = null;
            SozlesmeTurleri.Clear();
            OngoingSozlesmeler.Clear();

            try
            {
                BranchSession? session = null;

                // Try API first
                try
                {
                    // Any API exception is swallowed so that the file fallback still runs. The
                    // file is read only when the API gives no session.
                    session = await _sessionService.LoadFromApiAsync(branchId, _apiService);
                }
                catch { }

                // Fallback to file
                if (session == null)
                {
                    session = await _sessionService.LoadFromFileAsync(branchId);
                }

                // If the user picked another branch during the awaits, this call stops without
                // setting a token and leaves the newer call to finish the state.
                if (SelectedBranch?.BranchId != branchId) return;
                // A session without a token counts as not found. The types load before the ongoing
                // list, and both run only after SetToken so their requests carry the new token.
                if (session != null && !string.IsNullOrEmpty(session.KatipToken))
                {
                    _isgApi.SetToken(session.KatipToken);
                    // SavedAt is shown as hour:minute day.month.
                    TokenStatus = $"✅ Token yüklendi ({session.SavedAt:HH:mm dd.MM})";

                    // Load sozlesme turleri
                    await LoadSozlesmeTurleriAsync();
                    await RefreshOngoingAsync();
                }
                else
                {
                    TokenStatus = "❌ Bu şube için token bulunamadı";
                }
            }
            catch (Exception ex)
            {
                TokenStatus = "❌ Token hatası: " + ex.Message;
            }
        }

        private async System.Threading.Tasks.Task LoadSozlesmeTurleriAsync()
        {
            try
            {
                StatusMessage = "Sözleşme türleri yükleniyor...";

                // The branch is captured before the await and compared by reference afterwards; if
                // the selection changed, the fetched types are discarded.
                var branch = SelectedBranch;
                var turler = await _isgApi.GetSozlesmeTurleriAsync();
                if (SelectedBranch != branch) return;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    SozlesmeTurleri.Clear();
                    foreach (var t in turler)
                    {
                        SozlesmeTurleri.Add(t);
                    }
                });

                // This count text is set only when the fetched list belongs to the branch that is
                // still selected.
                StatusMessage = $"{turler.Count} sözleşme türü yüklendi";
                StatusColor = "#4ade80";
            }
            catch (Exception ex)
            {
                StatusMessage = "Sözleşme türleri yüklenemedi: " + ex.Message;
                StatusColor = "#f87171";
            }
        }

        private async System.Threading.Tasks.Task ValidateIsyeriAsync()
        {
            // The input check comes before the token check, so an empty field is reported first
            // even when no token is loaded.
            if (string.IsNullOrWhiteSpace(SgkDetsisNo))
            {
                IsyeriDogrulamaResult = "⚠️ SGK/Detsis No giriniz";
                return;
            }

            if (!_isgApi.HasToken)
            {
                IsyeriDogrulamaResult = "⚠️ Önce şube seçerek token yükleyin";
                return;
            }

            IsyeriDogrulamaResult = "🔄 Doğrulanıyor...";

            try
            {
                // Only a non-null result with Valid true counts as success, and its Title and
                // RowId are then shown. A null result and an invalid one get the same message.
                var result = await _isgApi.ValidateParticipantAsync(13498, SgkDetsisNo, 280);

                if (result != null && result.Valid)
                {
                    IsyeriDogrulamaResult = $"✅ {result.Title} (ID: {result.RowId})";
                }
                else
                {
                    IsyeriDogrulamaResult = "❌ İşyeri bulunamadı veya geçersiz";
                }
            }
            catch (Exception ex)
            {
                IsyeriDogrulamaResult = "❌ Hata: " + ex.Message;
            }
        }

        private async System.Threading.Tasks.Task ValidateHekimAsync()
        {
            if (string.IsNullOrWhiteSpace(HekimTc))
            {
                HekimDogrulamaResult = "⚠️ TC Kimlik No giriniz";
                return;
            }

            if (!_isgApi.HasToken)
            {
                HekimDogrulamaResult = "⚠️ Önce şube seçerek token yükleyin";
                return;
            }

            HekimDogrulamaResult = "🔄 Doğrulanıyor...";

            try
            {
                // Follows the same pattern as ValidateIsyeriAsync, with its own fixed arguments
                // and its own result property.
                var result = await _isgApi.ValidateParticipantAsync(13499, HekimTc, 300);

                if (result != null && result.Valid)
                {
                    HekimDogrulamaResult = $"✅ {result.Title} (ID: {result.RowId})";
                }
                else
                {
                    HekimDogrulamaResult = "❌ Hekim/Uzman bulunamadı veya geçersiz";
                }
            }
            catch (Exception ex)
            {
                HekimDogrulamaResult = "❌ Hata: " + ex.Message;
            }
        }

        private async System.Threading.Tasks.Task CreateSozlesmeAsync()
        {
            // Guards against a second run while one is in progress; it returns without any
            // message.
            if (IsProcessing)
            {
                return;
            }

            // The checks run in this order and stop at the first failure, each with its own status
            // text. A CurrentUserId of zero or less counts as no open session.
            if (SelectedBranch == null || _apiService.CurrentUserId <= 0)
            {
                StatusMessage = "Sözleşme kaydı için açık kullanıcı oturumu ve şube seçimi gerekiyor.";
                StatusColor = "#f87171";
                return;
            }

            if (SelectedSozlesmeTuru == null)
            {
                StatusMessage = "⚠️ Sözleşme türü seçiniz";
                StatusColor = "#f87171";
                return;
            }

            if (string.IsNullOrWhiteSpace(SgkDetsisNo))
            {
                StatusMessage = "⚠️ SGK/Detsis No giriniz";
                StatusColor = "#f87171";
                return;
            }

            if (string.IsNullOrWhiteSpace(HekimTc))
            {
                StatusMessage = "⚠️ Hekim/Uzman TC giriniz";
                StatusColor = "#f87171";
                return;
            }

            if (!_isgApi.HasToken)
            {
                StatusMessage = "⚠️ Geçerli bir token yok. Şube seçiniz.";
                StatusColor = "#f87171";
                return;
            }

            // Nothing is sent until the user answers Yes; any other answer ends the command with
            // the status unchanged.
            var confirm = MessageBox.Show(
                $"Sözleşme oluşturulacak:\n\n" +
                $"Tür: {SelectedSozlesmeTuru.Name}\n" +
                $"İşyeri SGK No: {SgkDetsisNo}\n" +
                $"Hekim TC: {HekimTc}\n" +
                $"Tip: {(SelectedTip == "5000" ? "Tam Süreli" : "Kısmi Süreli")}\n" +
                $"Çalışma Süresi: {CalismaSuresi} dk\n\n" +
                $"Devam edilsin mi?",
                "Sözleşme Oluştur",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes) return;

            // IsProcessing is set only after confirmation, so validation messages and a cancelled
            // dialog never lock branch selection.
            IsProcessing = true;
            // The branch and user ids are captured here, so every audit record for this creation
            // uses the values from the start even if they change later.
            var auditBranchId = SelectedBranch?.BranchId ?? 0;
            var auditUserId = _apiService.CurrentUserId;
            string? auditError = null;
            Application.Current.Dispatcher.Invoke(() => ProgressLogs.Clear());

            // RecordAsync does not propagate exceptions. A failed write stores its message in
            // auditError and adds it to ProgressLogs, so a logging failure cannot abort the
            // creation, and a later failure overwrites an earlier one.
            async System.Threading.Tasks.Task RecordAsync(long contractId, long instanceId, string status)
            {
                try
                {
                    await _apiService.AssignmentLogs.RecordAsync(new AssignmentObservation
                    {
                        ContractId = contractId,
                        InstanceId = instanceId,
                        BranchId = auditBranchId,
                        Status = status
                    }, auditUserId);
                }
                catch (Exception ex)
                {
                    auditError = $"Sözleşme {contractId} kayıt dosyası yazılamadı: {ex.Message}";
                    Application.Current.Dispatcher.Invoke(() => ProgressLogs.Add(auditError));
                }
            }

            // Each progress message is timestamped in ProgressLogs and also becomes StatusMessage;
            // both are updated on the dispatcher thread.
            void LogProgress(string msg)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ProgressLogs.Add($"[{DateTime.Now:HH:mm:ss}] {msg}");
                    StatusMessage = msg;
                });
            }

            try
            {
                // The entered values are passed as they are. The selected contract type supplies
                // both the BsnInterId, sent as text, and the name.
                var result = await _isgApi.CreateSozlesmeAsync(
                    bsnInterId: SelectedSozlesmeTuru.Key.BsnInterId.ToString(),
                    sgkDetsisNo: SgkDetsisNo,
                    hekimTc: HekimTc,
                    sozlesmeTipiCharValId: SelectedTip,
                    calismaSuresiDk: CalismaSuresi,
                    businessInteractionName: SelectedSozlesmeTuru.Name,
                    onProgress: LogProgress,
                    onStarted: async (contractId, instanceId) =>
                    {
                        // A Started entry is recorded as soon as the service reports both ids,
                        // before the creation finishes.
                        await RecordAsync(contractId, instanceId, "Started");
                    });

                // A second record with the result's AuditStatus is written only when both ids are
                // positive. For example, a result with ContractId 0 writes no final record and no
                // queue note below.
                if (result.ContractId > 0 && result.InstanceId > 0)
                    await RecordAsync(result.ContractId, result.InstanceId, result.AuditStatus);

                if (result.ContractId > 0 && result.InstanceId > 0)
                {
                    // Shows the audit error if one occurred; otherwise shows a note that the
                    // record was queued locally.
                    ProgressLogs.Add(auditError ?? "Sözleşme kaydı yerel kuyruğa alındı; sunucuya gönderim otomatik yeniden denenir.");
                }

                if (result.Success)
                {
                    StatusMessage = $"🎉 Sözleşme oluşturuldu! ID: {result.ContractId}";
                    StatusColor = "#4ade80";
                    // After a success the ongoing list is reloaded so that the new contract can
                    // appear in it.
                    await RefreshOngoingAsync();
                }
                else
                {
                    StatusMessage = "❌ " + result.ErrorMessage;
                    StatusColor = "#f87171";
                }

                // An audit error is appended even after a successful creation. It switches the
                // color to a third value that differs from both the success color and the failure
                // color.
                if (auditError != null)
                {
                    StatusMessage += " | " + auditError;
                    StatusColor = "#fbbf24";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "❌ Sözleşme oluşturma hatası: " + ex.Message;
                StatusColor = "#f87171";
            }
            finally
            {
                // Always cleared, so branch selection and further creations work again after an
                // error.
                IsProcessing = false;
            }
        }

        private async System.Threading.Tasks.Task RefreshOngoingAsync()
        {
            // Without a token the list is left as it is and nothing is reported.
            if (!_isgApi.HasToken) return;

            try
            {
                var branch = SelectedBranch;
                var result = await _isgApi.GetOngoingSozlesmelerAsync();
                // This uses the same stale-branch check as the type load. A null result or null
                // TableData also leaves the current list unchanged, and any exception is swallowed
                // with the list kept as it was.
                if (SelectedBranch != branch) return;

                if (result?.TableData != null)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        OngoingSozlesmeler.Clear();
                        foreach (var s in result.TableData)
                        {
                            OngoingSozlesmeler.Add(s);
                        }
                    });
                }
            }
            catch { }
        }
    }
}
