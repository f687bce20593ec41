using Newtonsoft.Json;

namespace KatipBrowser.Models;

public class IsgKatipRequest<T>
{
    [JsonProperty("body")]
    public T? Body { get; set; }
}

public class IsgKatipResponse<T>
{
    [JsonProperty("body")]
    public T? Body { get; set; }
}

public class SozlesmeOlusturmaResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string AuditStatus { get; set; } = "Failed";
    public long InstanceId { get; set; }
    public long ContractId { get; set; }
    public string IsyeriTitle { get; set; } = string.Empty;
    public string IsyeriRowId { get; set; } = string.Empty;
    public string HekimTitle { get; set; } = string.Empty;
    public string HekimRowId { get; set; } = string.Empty;
}

public class Contract
{
    [JsonProperty("bsnInterInscId")]
    public long BsnInterInscId { get; set; }

    [JsonProperty("yeniSozlesmeTipiId")]
    public string YeniSozlesmeTipiId { get; set; } = string.Empty;

    [JsonProperty("yeniSozlesmeSuresi")]
    public string YeniSozlesmeSuresi { get; set; } = string.Empty;
}

public class ContractSubmitRequest
{
    [JsonProperty("token")]
    public string Token { get; set; } = string.Empty;

    [JsonProperty("bsnInterId")]
    public string BsnInterId { get; set; } = string.Empty;

    [JsonProperty("operationType")]
    public string OperationType { get; set; } = string.Empty;
}

public class ContractUpdateRequest
{
    [JsonProperty("token")]
    public string Token { get; set; } = string.Empty;

    [JsonProperty("bsnInterInscId")]
    public string BsnInterInscId { get; set; } = string.Empty;

    [JsonProperty("yeniSozlesmeTipiId")]
    public string YeniSozlesmeTipiId { get; set; } = string.Empty;

    [JsonProperty("yeniSozlesmeSuresi")]
    public string YeniSozlesmeSuresi { get; set; } = string.Empty;
}
