using Newtonsoft.Json;

namespace KatipBrowser.Models;

public class AssignmentObservation
{
    [JsonProperty("contractId")]
    public long ContractId { get; set; }

    [JsonProperty("instanceId")]
    public long InstanceId { get; set; }

    [JsonProperty("branchId")]
    public int BranchId { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; } = string.Empty;

    [JsonProperty("rawResponse")]
    public string? RawResponse { get; set; }

    [JsonProperty("observedAtUtc")]
    public DateTimeOffset ObservedAtUtc { get; set; }
}

public class BrowserUserInfoReport
{
    [JsonProperty("deviceId")]
    public Guid DeviceId { get; set; }

    [JsonProperty("machineName")]
    public string MachineName { get; set; } = string.Empty;

    [JsonProperty("appVersion")]
    public string AppVersion { get; set; } = string.Empty;

    [JsonProperty("isElevated")]
    public bool IsElevated { get; set; }

    [JsonProperty("chromePolicyPresent")]
    public bool ChromePolicyPresent { get; set; }

    [JsonProperty("edgePolicyPresent")]
    public bool EdgePolicyPresent { get; set; }

    [JsonProperty("firefoxPolicyPresent")]
    public bool FirefoxPolicyPresent { get; set; }

    [JsonProperty("addedValueCount")]
    public int AddedValueCount { get; set; }

    [JsonProperty("policyRefreshSucceeded")]
    public bool PolicyRefreshSucceeded { get; set; }

    [JsonProperty("policyRefreshExitCode")]
    public int? PolicyRefreshExitCode { get; set; }

    [JsonProperty("policyCheckedAtUtc")]
    public DateTimeOffset PolicyCheckedAtUtc { get; set; }

    [JsonProperty("lastLoginAtUtc")]
    public DateTimeOffset LastLoginAtUtc { get; set; }

    [JsonProperty("errorMessage")]
    public string? ErrorMessage { get; set; }
}
