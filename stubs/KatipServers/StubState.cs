// Stand-in servers' in-memory state, loaded from seed.json (see StubServer.cs).
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace KatipServers;

public sealed class StubState
{
    public List<UserRow> Users { get; set; } = new();
    public List<BranchRow> Branches { get; set; } = new();
    public List<CredentialRow> Credentials { get; set; } = new();
    public List<BackupCodeRow> BackupCodes { get; set; } = new();
    public List<KatipTokenRow> KatipTokens { get; set; } = new();
    public List<BranchSessionRow> BranchSessions { get; set; } = new();
    public IsgKatipData IsgKatip { get; set; } = new();

    [JsonIgnore] public object Gate { get; } = new();
    [JsonIgnore] public Dictionary<string, int> IssuedTokens { get; } = new();
    [JsonIgnore] public List<(int UserId, JsonObject Report)> UserInfoReports { get; } = new();
    [JsonIgnore] public List<(int UserId, JsonObject Record)> AssignmentLogs { get; } = new();
    [JsonIgnore] public List<(string Module, int CompanyId, int BranchId)> Syncs { get; } = new();

    public static StubState Load(string path)
        => JsonSerializer.Deserialize<StubState>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
           ?? throw new InvalidDataException("seed.json boş.");
}

public sealed class UserRow
{
    public int Id { get; set; }
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string Email { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public int CompanyId { get; set; }
    public int BranchId { get; set; }
    public List<int> BranchIds { get; set; } = new();
}

public sealed class BranchRow
{
    public int BranchId { get; set; }
    public string BranchName { get; set; } = "";
    public bool IsActive { get; set; }
}

public sealed class CredentialRow
{
    public int Id { get; set; }
    public int BranchId { get; set; }
    public string KatipUsername { get; set; } = "";
    public string KatipPassword { get; set; } = "";
}

public sealed class BackupCodeRow
{
    public int Id { get; set; }
    public int BranchId { get; set; }
    public string Code { get; set; } = "";
    public bool IsUsed { get; set; }
    public DateTime? UsedAt { get; set; }
}

public sealed class KatipTokenRow
{
    public int Id { get; set; }
    public int BranchId { get; set; }
    public string KatipToken { get; set; } = "";
    public bool IsActive { get; set; }
    public DateTime? CreatedDate { get; set; }
    public DateTime? UpdatedDate { get; set; }
}

public sealed class BranchSessionRow
{
    public int BranchId { get; set; }
    public string CookiesJson { get; set; } = "[]";
    public string KatipToken { get; set; } = "";
    public DateTime SavedAt { get; set; }
}

public sealed class IsgKatipData
{
    public string ProviderTitle { get; set; } = "";
    public List<string> Tokens { get; set; } = new();
    public List<JsonObject> BusinessInteractions { get; set; } = new();
    public List<ParticipantRow> Workplaces { get; set; } = new();
    public List<ParticipantRow> Physicians { get; set; } = new();

    [JsonIgnore] public Dictionary<long, ContractInstance> Instances { get; } = new();
    [JsonIgnore] public List<JsonObject> Contracts { get; } = new();
    [JsonIgnore] public long LastId { get; set; } = 880000;
}

public sealed class ParticipantRow
{
    public string RowId { get; set; } = "";
    public string Title { get; set; } = "";
}

public sealed class ContractInstance
{
    public long InstanceId { get; init; }
    public long ContractId { get; init; }
    public string Name { get; init; } = "";
    public int NextStep { get; set; } = 1;
    public ParticipantRow? Workplace { get; set; }
    public ParticipantRow? Physician { get; set; }
}
