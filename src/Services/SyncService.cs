using KatipBrowser.Models;

namespace KatipBrowser.Services;

/// <summary>
/// Şube sözleşmelerini İSG-KATİP token'ı ile portala senkronize eder; her şube için 30 dakikada bir tekrarlar.
/// </summary>
public sealed class SyncService : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(30);
    private readonly ApiService _apiService;
    private readonly Dictionary<int, Timer> _timers = new();
    private readonly Action<string>? _log;

    public SyncService(ApiService apiService, Action<string>? log = null)
    {
        _apiService = apiService;
        _log = log;
    }

    public async Task<List<SyncResult>> SyncAsync(SyncRequest request)
    {
        return new List<SyncResult>
        {
            await RunModuleAsync("Personel Sözleşmeleri", () => _apiService.SyncPersonelSozlesmeleriAsync(request)),
            await RunModuleAsync("Hizmet Sözleşmeleri", () => _apiService.SyncHizmetSozlesmeleriAsync(request)),
            await RunModuleAsync("CRM Müşterileri", () => _apiService.SyncCustomersAsync(request.CompanyId, request.BranchId))
        };
    }

    private static async Task<SyncResult> RunModuleAsync(string moduleName, Func<Task> sync)
    {
        var result = new SyncResult { ModuleName = moduleName };
        try
        {
            await sync();
            result.IsSuccess = true;
        }
        catch (Exception ex)
        {
            result.ErrorMessage = ex.Message;
        }
        result.Timestamp = DateTime.Now;
        return result;
    }

    public void Start(SyncRequest request)
    {
        lock (_timers)
        {
            Stop(request.BranchId);
            _timers[request.BranchId] = new Timer(async _ =>
            {
                foreach (var failed in (await SyncAsync(request)).Where(r => !r.IsSuccess))
                    _log?.Invoke($"[Şube {request.BranchId}] {failed.ModuleName} senkronizasyonu başarısız: {failed.ErrorMessage}");
            }, null, TimeSpan.Zero, Interval);
        }
    }

    public void Stop(int branchId)
    {
        lock (_timers)
        {
            if (_timers.Remove(branchId, out var timer)) timer.Dispose();
        }
    }

    public void Dispose()
    {
        lock (_timers)
        {
            foreach (var timer in _timers.Values) timer.Dispose();
            _timers.Clear();
        }
    }
}
