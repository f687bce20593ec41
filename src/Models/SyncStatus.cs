using Newtonsoft.Json;

namespace KatipBrowser.Models;

/// <summary>
/// API'den gelen senkronizasyon durumu bilgisi.
/// </summary>
public class SyncStatus
{
    [JsonProperty("isSyncing")]
    public bool IsSyncing { get; set; }

    [JsonProperty("countdown")]
    public int Countdown { get; set; }

    [JsonProperty("countdownFormatted")]
    public string CountdownFormatted { get; set; } = string.Empty;

    [JsonProperty("currentModule")]
    public string CurrentModule { get; set; } = string.Empty;

    [JsonProperty("isTokenCaptured")]
    public bool IsTokenCaptured { get; set; }

    [JsonProperty("lastResults")]
    public List<SyncResult> LastResults { get; set; } = new();
}

/// <summary>
/// Tekil bir modül senkronizasyon sonucu.
/// </summary>
public class SyncResult
{
    [JsonProperty("moduleName")]
    public string ModuleName { get; set; } = string.Empty;

    [JsonProperty("isSuccess")]
    public bool IsSuccess { get; set; }

    [JsonProperty("errorMessage")]
    public string? ErrorMessage { get; set; }

    [JsonProperty("timestamp")]
    public DateTime? Timestamp { get; set; }
}

/// <summary>
/// API'ye gönderilen senkronizasyon isteği body'si.
/// </summary>
public class SyncRequest
{
    [JsonProperty("token")]
    public string Token { get; set; } = string.Empty;

    [JsonProperty("companyId")]
    public int CompanyId { get; set; }

    [JsonProperty("branchId")]
    public int BranchId { get; set; }
}
