using Newtonsoft.Json;

namespace KatipBrowser.Models;

public class Branch
{
    [JsonProperty("branchId")]
    public int BranchId { get; set; }

    [JsonProperty("branchName")]
    public string BranchName { get; set; } = string.Empty;

    [JsonProperty("isActive")]
    public bool IsActive { get; set; }
}

public class UserBranchAccessResponse
{
    [JsonProperty("branches")]
    public List<Branch> Branches { get; set; } = new();
}

public class Credential
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("branchId")]
    public int BranchId { get; set; }

    [JsonProperty("katipUsername")]
    public string KatipUsername { get; set; } = string.Empty;

    [JsonProperty("katipPassword")]
    public string KatipPassword { get; set; } = string.Empty;
}

public class CredentialRequest
{
    [JsonProperty("branchId")]
    public int BranchId { get; set; }

    [JsonProperty("katipUsername")]
    public string KatipUsername { get; set; } = string.Empty;

    [JsonProperty("katipPassword")]
    public string KatipPassword { get; set; } = string.Empty;
}

public class BackupCode
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("branchId")]
    public int BranchId { get; set; }

    [JsonProperty("code")]
    public string Code { get; set; } = string.Empty;

    [JsonProperty("isUsed")]
    public bool IsUsed { get; set; }

    [JsonProperty("usedAt")]
    public DateTime? UsedAt { get; set; }
}

public class BackupCodeRequest
{
    [JsonProperty("branchId")]
    public int BranchId { get; set; }

    [JsonProperty("code")]
    public string Code { get; set; } = string.Empty;
}

public class BackupCodeUpdateRequest
{
    [JsonProperty("isUsed")]
    public bool IsUsed { get; set; }

    [JsonProperty("usedAt")]
    public DateTime? UsedAt { get; set; }
}
