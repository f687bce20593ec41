using Newtonsoft.Json;

namespace KatipBrowser.Models;

public class LoginResponse
{
    [JsonProperty("token")]
    public string Token { get; set; } = string.Empty;

    [JsonProperty("expiration")]
    public DateTime? Expiration { get; set; }

    [JsonProperty("user")]
    public UserInfo? User { get; set; }

    [JsonProperty("refreshToken")]
    public string? RefreshToken { get; set; }
}

public class UserInfo
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("userName")]
    public string UserName { get; set; } = string.Empty;

    [JsonProperty("email")]
    public string Email { get; set; } = string.Empty;

    [JsonProperty("firstName")]
    public string FirstName { get; set; } = string.Empty;

    [JsonProperty("lastName")]
    public string LastName { get; set; } = string.Empty;

    [JsonProperty("companyId")]
    public int CompanyId { get; set; }

    [JsonProperty("branchId")]
    public int BranchId { get; set; }

    public string FullName => $"{FirstName} {LastName}";
}

public class LoginRequest
{
    [JsonProperty("userName")]
    public string UserName { get; set; } = string.Empty;

    [JsonProperty("password")]
    public string Password { get; set; } = string.Empty;

    [JsonProperty("turnstileToken")]
    public string TurnstileToken { get; set; } = string.Empty;
}
