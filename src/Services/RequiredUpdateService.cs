using Velopack;

namespace KatipBrowser.Services;

/// <summary>
/// Zorunlu güncelleme: yeni sürüm varsa indirir, uygular ve uygulamayı yeniden başlatır.
/// </summary>
public static class RequiredUpdateService
{
    private const string FeedUrl = "https://updates.portal.example/releases/";

    /// <summary>Uygulama devam edebilirse true; güncelleme uygulanıp yeniden başlatılıyorsa false döner.</summary>
    public static async Task<bool> EnsureCurrentAsync(Action<string> report)
    {
        try
        {
            var manager = new UpdateManager(FeedUrl);
            if (!manager.IsInstalled) return true;

            report("Güncellemeler denetleniyor…");
            var update = await manager.CheckForUpdatesAsync();
            if (update == null) return true;

            report($"Zorunlu güncelleme indiriliyor ({update.TargetFullRelease.Version})…");
            await manager.DownloadUpdatesAsync(update);
            report("Güncelleme uygulanıyor, uygulama yeniden başlatılacak…");
            manager.ApplyUpdatesAndRestart(update);
            return false;
        }
        catch (Exception ex)
        {
            report("Güncelleme denetlenemedi: " + ex.Message);
            return true;
        }
    }
}
