/*
 * Builds a per-login report of device id, app version and browser policy results. It stores the
 * report as a JSON file in a per-user outbox folder and delivers queued files through ApiService.
 * RecordLoginAsync writes the file and starts a flush, and a timer also calls FlushAsync every 30
 * seconds. A semaphore lets only one flush run at a time. A file is deleted only after its upload
 * succeeds, so failed ones wait for the next flush.
 */
using System.ComponentModel;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using KatipBrowser.Models;

namespace KatipBrowser.Services;

/// <summary>
/// Browser/device report service. Reports are stored locally first, sent once a user is signed in,
/// and stay queued after a failed delivery for a later retry.
/// </summary>
public sealed class BrowserUserInfoReporter : IDisposable, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private readonly ApiService _api;
    private readonly System.Threading.Timer _timer;
    private readonly string _directory;
    private readonly Func<Guid> _getDeviceId;
    private readonly Func<string> _getVersion; private readonly SemaphoreSlim _delivery = new(1, 1);
    public string StatusMessage { get; private set; } = "";
    public BrowserUserInfoReporter(ApiService api, string? directory = null, Func<Guid>? getDeviceId = null, Func<string>? getVersion = null)
    {
        _api = api;
        _directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OsgbKatipBrowser", "user-info-outbox");
        _getDeviceId = getDeviceId ?? GetDeviceId;
        _getVersion = getVersion ?? GetAppVersion;
        // Ticks every 30 seconds from construction; the returned task is discarded.
        _timer = new(_ => _ = FlushAsync(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }
    public static string GetAppVersion()
    {
        try
        {
            var manager = new Velopack.UpdateManager("https://updates.example/releases/");
            if (manager.IsInstalled && manager.CurrentVersion is { } v) return v.ToString();
        }
        catch { }
        return typeof(BrowserUserInfoReporter).Assembly.GetName().Version?.ToString(3) ?? "unknown";
    }
    private static Guid GetDeviceId()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OsgbKatipBrowser");
        Directory.CreateDirectory(root); var path = Path.Combine(root, "device-id.txt");
        // The Global mutex serialises first-time creation of the shared id file across processes
        // and sessions, so two starts can't each write a different GUID.
        using var mutex = new Mutex(false, @"Global\OsgbKatipBrowserDeviceId");
        var owned = false;
        // An AbandonedMutexException still hands over ownership, so it counts as acquired. After 5
        // seconds without the lock an IOException is thrown, and a file that doesn't hold a GUID
        // makes Guid.Parse throw.
        try { try { owned = mutex.WaitOne(TimeSpan.FromSeconds(5)); } catch (AbandonedMutexException) { owned = true; } if (!owned) throw new IOException("Cihaz kimliği kilidi alınamadı."); if (File.Exists(path)) return Guid.Parse(File.ReadAllText(path).Trim()); var id = Guid.NewGuid(); File.WriteAllText(path, id.ToString()); return id; }
        finally { if (owned) mutex.ReleaseMutex(); }
    }
    public Task RecordLoginAsync(int userId, BrowserPolicyResult policy)
    {
        try
        {
            // Every failure, including a bad device id file, is caught below and shown as a
            // status, so the returned task always completes successfully.
            if (userId <= 0) throw new InvalidOperationException("Geçerli kullanıcı oturumu gerekiyor.");
            var report = new BrowserUserInfoReport { DeviceId = _getDeviceId(), MachineName = Environment.MachineName, AppVersion = _getVersion(), IsElevated = policy.IsElevated,
                ChromePolicyPresent = policy.ChromePolicyPresent, EdgePolicyPresent = policy.EdgePolicyPresent, FirefoxPolicyPresent = policy.FirefoxPolicyPresent,
                AddedValueCount = policy.AddedValueCount, PolicyRefreshSucceeded = policy.PolicyRefreshSucceeded, PolicyRefreshExitCode = policy.PolicyRefreshExitCode,
                PolicyCheckedAtUtc = policy.CheckedAtUtc, LastLoginAtUtc = DateTimeOffset.UtcNow, ErrorMessage = policy.ErrorMessage };
            var userDirectory = Path.Combine(_directory, userId.ToString()); Directory.CreateDirectory(userDirectory);
            // The report is written to a .tmp name with CreateNew and flushed to disk, then
            // renamed, so a flush listing "*.json" never sees a half-written file.
            var path = Path.Combine(userDirectory, Guid.NewGuid().ToString("N") + ".json"); using (var stream = new FileStream(path + ".tmp", FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(report)); stream.Write(bytes); stream.Flush(true); }
            File.Move(path + ".tmp", path);
            Report("Sürüm ve erişim politikası raporu gönderiliyor…"); FlushAsync();
        }
        catch (Exception ex)
        {
            Report("Kullanıcı/cihaz raporu yerelde kaydedilemedi: " + ex.Message);
        }
        return Task.CompletedTask;
    }
    public async Task FlushAsync()
    {
        // Zero wait means that if another flush is running, this returns at once, before the try,
        // and so doesn't release the semaphore.
        if (!await _delivery.WaitAsync(0)) return;
        try
        {
            var userId = _api.CurrentUserId;
            if (userId <= 0) return;
            var userDirectory = Path.Combine(_directory, userId.ToString());
            if (!Directory.Exists(userDirectory)) return;
            foreach (var path in Directory.GetFiles(userDirectory, "*.json"))
            {
                // Stops if the signed-in user changes mid-pass, so the rest isn't sent after the
                // session changed.
                if (_api.CurrentUserId != userId) return;
                try
                {
                    var report = JsonConvert.DeserializeObject<BrowserUserInfoReport>(await File.ReadAllTextAsync(path)) ?? throw new InvalidDataException("Boş kullanıcı raporu.");
                    await _api.SaveBrowserUserInfoAsync(report, userId);
                    // A file is deleted only after a successful save. A read, parse or send error
                    // leaves it for the next pass.
                    File.Delete(path);
                }
                catch { }
            }
            var remaining = Directory.GetFiles(userDirectory, "*.json").Length;
            Report(remaining == 0 ? "Sürüm ve erişim politikası raporu kaydedildi." : $"{remaining} kullanıcı/cihaz raporu gönderilmeyi bekliyor; otomatik yeniden denenecek.");
        }
        catch { Report("Kullanıcı/cihaz rapor kuyruğu okunamadı."); } finally { _delivery.Release(); }
    }
    /// <summary>
    /// Handler exceptions are swallowed so a listener can't break recording or flushing.
    /// </summary>
    private void Report(string message) { StatusMessage = message; try { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusMessage))); } catch { } }
    public void Dispose() => _timer.Dispose();
}
