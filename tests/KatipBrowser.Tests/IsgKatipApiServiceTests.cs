using KatipBrowser.Services;

namespace KatipBrowser.Tests;

[Collection("KatipServers")]
public class IsgKatipApiServiceTests
{
    private const string Workplace = "2345678901234567890123456";
    private const string Physician = "20000000142";

    private static IsgKatipApiService SignedIn()
    {
        var api = new IsgKatipApiService();
        api.SetToken(KatipServersFixture.KatipToken);
        return api;
    }

    [Fact]
    public async Task A_service_contract_is_created_in_five_steps_and_listed_as_ongoing()
    {
        var api = SignedIn();
        (long ContractId, long InstanceId) started = default;
        var progress = new List<string>();

        var result = await api.CreateSozlesmeAsync("1450", Workplace, Physician, "5000", "1440", "Hizmet Sözleşmesi Oluşturma (İşyeri Hekimi)",
            progress.Add, (contractId, instanceId) => { started = (contractId, instanceId); return Task.CompletedTask; });

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("Completed", result.AuditStatus);
        Assert.Equal((result.ContractId, result.InstanceId), started);
        Assert.Equal(("Marmara Gıda Ltd. Şti.", "Dr. Mehmet Yılmaz"), (result.IsyeriTitle, result.HekimTitle));
        var ongoing = await api.GetOngoingSozlesmelerAsync();
        var row = Assert.Single(ongoing!.TableData, r => r.SozlesmeId == result.ContractId);
        Assert.Equal(("Tam Süreli", 1440, Workplace), (row.SozlesmeTipi, row.CalismaSuresi, row.HizmetAlanIsyeriSgkDetsisNo));
    }

    [Fact]
    public async Task An_unknown_workplace_ends_failed_with_the_reason()
    {
        var result = await SignedIn().CreateSozlesmeAsync("1450", "9999", Physician, "5000", "1440", "Hizmet Sözleşmesi");

        Assert.False(result.Success);
        Assert.Equal("Failed", result.AuditStatus);
        Assert.True(result.ContractId > 0);
        Assert.Contains("İşyeri doğrulanamadı", result.ErrorMessage);
    }

    [Fact]
    public async Task A_working_time_out_of_range_is_refused_on_the_last_page()
    {
        var result = await SignedIn().CreateSozlesmeAsync("1450", Workplace, Physician, "5001", "20000", "Hizmet Sözleşmesi");

        Assert.False(result.Success);
        Assert.Equal("Failed", result.AuditStatus);
        Assert.Equal("Form gönderimi sırasında API hatası oluştu", result.ErrorMessage);
    }

    [Fact]
    public async Task Contract_types_keep_only_service_contracts()
    {
        var types = await SignedIn().GetSozlesmeTurleriAsync();

        Assert.Equal(new[] { 1450, 1451 }, types.Select(t => t.Key.BsnInterId));
        Assert.All(types, t => Assert.Equal(90, t.StId));
    }

    [Fact]
    public async Task A_token_isgkatip_does_not_know_is_refused()
    {
        var api = new IsgKatipApiService();
        api.SetToken("bilinmeyen");

        var error = await Assert.ThrowsAsync<Exception>(() => api.GetSozlesmeTurleriAsync());
        Assert.Contains("Unauthorized", error.Message);
    }
}
