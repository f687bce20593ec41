using Newtonsoft.Json;

namespace KatipBrowser.Models;

public class KatipToken
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("branchId")]
    public int BranchId { get; set; }

    [JsonProperty("katipToken")]
    public string Token { get; set; } = string.Empty;

    [JsonProperty("isActive")]
    public bool IsActive { get; set; }

    [JsonProperty("createdDate")]
    public DateTime? CreatedDate { get; set; }

    [JsonProperty("updatedDate")]
    public DateTime? UpdatedDate { get; set; }
}

public class KatipTokenCreateRequest
{
    [JsonProperty("branchId")]
    public int BranchId { get; set; }

    [JsonProperty("katipToken")]
    public string KatipToken { get; set; } = string.Empty;
}

public class KatipTokenUpdateRequest
{
    [JsonProperty("katipToken")]
    public string KatipToken { get; set; } = string.Empty;

    [JsonProperty("isActive")]
    public bool IsActive { get; set; }
}
