/*
 * Loads the pending contracts for an entered BsnInterId, then sends an update for each loaded
 * contract one at a time and reports progress through bindable status properties.
 * ExecuteLoadContracts fills Contracts and TotalCount. ExecuteBulkUpdate then walks that same
 * collection, so a bulk update has nothing to send until a load has succeeded. Both commands share
 * IsLoading, which their can-execute checks read. Both set StatusMessage and StatusColor, with one
 * color value for success and another for failure. The token given to the constructor goes into
 * every request.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using KatipBrowser.Helpers;
using KatipBrowser.Models;
using KatipBrowser.Services;
using Newtonsoft.Json;

namespace KatipBrowser.ViewModels
{
    public class ContractViewModel : BaseViewModel
    {
        private readonly ApiService _apiService;
        /// <summary>
        /// The token is fixed for the life of the view model and is copied into each load request
        /// and each update request.
        /// </summary>
        private readonly string _katipToken;
        private readonly int _branchId;

        private ObservableCollection<Contract> _contracts = new();
        private string _bsnInterId = string.Empty;
        private string _statusMessage = string.Empty;
        /// <summary>
        /// This is the initial color before any command runs; each command replaces it with its own
        /// success or failure value.
        /// </summary>
        private string _statusColor = "#94a3b8";
        private bool _isLoading;
        private int _processedCount;
        private int _totalCount;

        public ObservableCollection<Contract> Contracts
        {
            get => _contracts;
            set => SetProperty(ref _contracts, value);
        }

        public string BsnInterId
        {
            get => _bsnInterId;
            set => SetProperty(ref _bsnInterId, value);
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

        public int ProcessedCount
        {
            get => _processedCount;
            set => SetProperty(ref _processedCount, value);
        }

        public int TotalCount
        {
            get => _totalCount;
            set => SetProperty(ref _totalCount, value);
        }

        public AsyncRelayCommand LoadContractsCommand { get; }
        public AsyncRelayCommand BulkUpdateCommand { get; }
        public RelayCommand GoBackCommand { get; }
        public event Action? OnGoBack;

        public ContractViewModel(ApiService apiService, string katipToken, int branchId)
        {
            _apiService = apiService;
            _katipToken = katipToken;
            _branchId = branchId;

            // Both async commands refuse to run while IsLoading is true, so a load and a bulk
            // update cannot overlap. The bulk update also needs at least one loaded contract.
            LoadContractsCommand = new AsyncRelayCommand(ExecuteLoadContracts, () => !IsLoading);
            BulkUpdateCommand = new AsyncRelayCommand(ExecuteBulkUpdate, () => !IsLoading && Contracts.Count > 0);
            GoBackCommand = new RelayCommand(() => OnGoBack?.Invoke());
        }

        private async Task ExecuteLoadContracts()
        {
            // An empty or whitespace id ends the command silently, leaving the status text and the
            // current list untouched.
            if (string.IsNullOrWhiteSpace(BsnInterId)) return;

            IsLoading = true;
            StatusMessage = "Sözleşmeler yükleniyor...";

            try
            {
                // The request always uses OperationType "ADD"; only the BsnInterId entered by the
                // user varies between loads.
                var request = new ContractSubmitRequest
                {
                    Token = _katipToken,
                    BsnInterId = BsnInterId,
                    OperationType = "ADD"
                };

                var result = await _apiService.GetPendingContractsAsync(request);

                if (result != null)
                {
                    // The service result is serialized to JSON and read back to turn it into
                    // Contract objects. If deserialization yields null the list becomes empty, so
                    // a load can end with zero contracts and still show the success text and
                    // color.
                    var json = JsonConvert.SerializeObject(result);
                    var list = JsonConvert.DeserializeObject<List<Contract>>(json) ?? new List<Contract>();

                    // Contracts is replaced by a new collection rather than refilled, on the
                    // dispatcher thread, and TotalCount is set to match it in the same call.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Contracts = new ObservableCollection<Contract>(list);
                        TotalCount = list.Count;
                    });

                    StatusMessage = $"{list.Count} sözleşme yüklendi";
                    StatusColor = "#4ade80";
                }
                else
                {
                    StatusMessage = "⚠️ Sözleşme listesi alınamadı";
                    StatusColor = "#f87171";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Yükleme hatası: " + ex.Message;
                StatusColor = "#f87171";
            }
            finally
            {
                // This runs on every path, so both commands become available again even after an
                // exception.
                IsLoading = false;
            }
        }

        private async Task ExecuteBulkUpdate()
        {
            IsLoading = true;
            // The counters restart for each run, and TotalCount is re-read from the current
            // collection rather than kept from the last load.
            ProcessedCount = 0;
            TotalCount = Contracts.Count;
            var failed = new List<string>();

            try
            {
                foreach (var contract in Contracts)
                {
                    // Each contract has its own try block, so a failing request adds its id and
                    // error message to failed and the loop moves on to the next contract.
                    try
                    {
                        var updateRequest = new ContractUpdateRequest
                        {
                            Token = _katipToken,
                            BsnInterInscId = contract.BsnInterInscId.ToString(),
                            YeniSozlesmeTipiId = contract.YeniSozlesmeTipiId,
                            YeniSozlesmeSuresi = contract.YeniSozlesmeSuresi
                        };

                        await _apiService.UpdateContractAsync(updateRequest);

                        // ProcessedCount counts only successful updates. For example, with 5
                        // contracts and 1 failure the final message shows 4/5.
                        ProcessedCount++;
                        StatusMessage = $"Güncelleniyor: {ProcessedCount}/{TotalCount}";
                        StatusColor = "#fbbf24";

                        // Rate limiting - 300ms delay
                        await Task.Delay(300);
                    }
                    catch (Exception ex)
                    {
                        // Continue with next contract
                        failed.Add($"{contract.BsnInterInscId} ({ex.Message})");
                    }
                }

                // The success text and color are chosen only when failed is empty; otherwise the
                // message lists each failed id with its error, joined by commas.
                StatusMessage = failed.Count == 0
                    ? $"✅ {ProcessedCount}/{TotalCount} sözleşme güncellendi"
                    : $"⚠️ {ProcessedCount}/{TotalCount} sözleşme güncellendi; başarısız: {string.Join(", ", failed)}";
                StatusColor = failed.Count == 0 ? "#4ade80" : "#f87171";
            }
            catch (Exception ex)
            {
                // Reached only for errors raised outside the per-contract try block.
                StatusMessage = "Toplu güncelleme hatası: " + ex.Message;
                StatusColor = "#f87171";
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
