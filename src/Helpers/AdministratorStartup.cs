using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Windows;

namespace KatipBrowser.Helpers;

/// <summary>
/// Uygulamanin yonetici olarak calistigindan emin olur. Gerekirse UAC ile
/// uygulamayi yeniden baslatir; mevcut (yetkisiz) sureci sonlandirmak cagirana kalir.
/// </summary>
public static class AdministratorStartup
{
    public static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Yonetici degilse UAC ile yukseltilmis bir surec baslatir ve false doner; cagiran
    /// surec sonlandirilmali. Uygulama zaten yonetici ise true doner ve calismaya izin verilir.
    /// Kullanici UAC diyalogunu reddederse uygulama acilmadan false doner ve surec
    /// sonlandirilmalidir.
    /// </summary>
    public static bool EnsureElevated(string[] args)
    {
        if (IsElevated())
            return true;

        try
        {
            var processPath = Environment.ProcessPath
                ?? throw new InvalidOperationException("Uygulama yolu bulunamadı.");

            var startInfo = new ProcessStartInfo(processPath)
            {
                UseShellExecute = true,
                Verb = "runas"
            };

            // "dotnet KatipBrowser.dll" olarak calisilirken ProcessPath dotnet'in kendisidir;
            // ana assembly ilk arguman olarak verilmelidir. Normal (app host) calismada
            // ProcessPath dogrudan EXE'ye isaret eder, ilave arguman gerekmez.
            if (string.Equals(Path.GetFileNameWithoutExtension(processPath), "dotnet", StringComparison.OrdinalIgnoreCase))
                startInfo.ArgumentList.Add(typeof(AdministratorStartup).Assembly.Location);

            foreach (var arg in args)
                startInfo.ArgumentList.Add(arg);

            Process.Start(startInfo)?.Dispose();
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            MessageBox.Show(
                "KatipBrowser'ın açılabilmesi için yönetici izni gerekiyor. İzin verilmediği için uygulama kapatılıyor.",
                "KatipBrowser",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Yönetici olarak başlatılamadı: {ex.Message}", "KatipBrowser", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        return false;
    }
}
