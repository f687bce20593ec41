using System.IO;
using Newtonsoft.Json;
using KatipBrowser.Models;

namespace KatipBrowser.Services;

/// <summary>
/// Şube tarayıcı oturumunu (çerezler + İSG-KATİP token) yerel dosyada ve portalda saklar.
/// </summary>
public class SessionService
{
    private static string GetSessionFilePath(int branchId)
        => Path.Combine(ConfigService.GetCachePath(branchId), "session.json");

    public bool HasSavedSession(int branchId) => File.Exists(GetSessionFilePath(branchId));

    public async Task<BranchSession?> LoadFromFileAsync(int branchId)
    {
        var path = GetSessionFilePath(branchId);
        if (!File.Exists(path)) return null;
        try
        {
            return JsonConvert.DeserializeObject<BranchSession>(await File.ReadAllTextAsync(path));
        }
        catch
        {
            return null;
        }
    }

    public async Task SaveToFileAsync(BranchSession session)
    {
        await File.WriteAllTextAsync(GetSessionFilePath(session.BranchId), JsonConvert.SerializeObject(session));
    }

    public async Task<BranchSession?> LoadFromApiAsync(int branchId, ApiService apiService)
    {
        var response = await apiService.GetBranchSessionAsync(branchId);
        if (response == null) return null;
        return new BranchSession
        {
            BranchId = response.BranchId,
            Cookies = JsonConvert.DeserializeObject<List<SessionCookie>>(response.CookiesJson) ?? new(),
            KatipToken = response.KatipToken,
            SavedAt = response.SavedAt
        };
    }

    public async Task SaveToApiAsync(BranchSession session, ApiService apiService)
    {
        await apiService.SaveBranchSessionAsync(new BranchSessionCreateRequest
        {
            BranchId = session.BranchId,
            CookiesJson = JsonConvert.SerializeObject(session.Cookies),
            KatipToken = session.KatipToken
        });
    }
}
