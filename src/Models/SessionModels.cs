using Newtonsoft.Json;

namespace KatipBrowser.Models;

/// <summary>
/// Şube tarayıcı oturumu: çerezler ve İSG-KATİP token'ı.
/// </summary>
public class BranchSession
{
    [JsonProperty("branchId")]
    public int BranchId { get; set; }

    [JsonProperty("cookies")]
    public List<SessionCookie> Cookies { get; set; } = new();

    [JsonProperty("katipToken")]
    public string KatipToken { get; set; } = string.Empty;

    [JsonProperty("savedAt")]
    public DateTime SavedAt { get; set; }
}

public class SessionCookie
{
    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    [JsonProperty("value")]
    public string Value { get; set; } = string.Empty;

    [JsonProperty("domain")]
    public string Domain { get; set; } = string.Empty;

    [JsonProperty("path")]
    public string Path { get; set; } = "/";

    [JsonProperty("expires")]
    public DateTime? Expires { get; set; }

    [JsonProperty("httpOnly")]
    public bool HttpOnly { get; set; }

    [JsonProperty("secure")]
    public bool Secure { get; set; }
}

public class BranchSessionApiResponse
{
    [JsonProperty("branchId")]
    public int BranchId { get; set; }

    [JsonProperty("cookiesJson")]
    public string CookiesJson { get; set; } = string.Empty;

    [JsonProperty("katipToken")]
    public string KatipToken { get; set; } = string.Empty;

    [JsonProperty("savedAt")]
    public DateTime SavedAt { get; set; }
}

public class BranchSessionExistsResponse
{
    [JsonProperty("exists")]
    public bool Exists { get; set; }

    [JsonProperty("savedAt")]
    public DateTime? SavedAt { get; set; }

    [JsonProperty("hasKatipToken")]
    public bool HasKatipToken { get; set; }
}

public class BranchSessionCreateRequest
{
    [JsonProperty("branchId")]
    public int BranchId { get; set; }

    [JsonProperty("cookiesJson")]
    public string CookiesJson { get; set; } = string.Empty;

    [JsonProperty("katipToken")]
    public string KatipToken { get; set; } = string.Empty;
}
