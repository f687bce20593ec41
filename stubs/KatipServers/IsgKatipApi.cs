// Stand-in for İSG-KATİP's API (paths under /be): the service-contract flow in four pages; see StubServer.cs.
using System.Text.Json.Nodes;

namespace KatipServers;

public static class IsgKatipApi
{
    private const int WorkplaceParticipant = 13498, WorkplaceDataType = 280;
    private const int PhysicianParticipant = 13499, PhysicianDataType = 300;
    private static readonly string[] PageNames = ["Bilgilendirme", "İşyeri Seçimi", "Hekim/Uzman Seçimi", "Bilgi Giriş"];

    public static void Map(WebApplication app, StubState state)
    {
        var katip = state.IsgKatip;

        IResult Locked(Func<IResult> handler)
        {
            lock (state.Gate) return handler();
        }

        // Every /be call needs a token İSG-KATİP knows.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/be"))
            {
                bool known;
                lock (state.Gate) known = katip.Tokens.Contains(context.Request.Headers["token"].ToString());
                if (!known)
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
            }
            await next();
        });

        app.MapPost("/be/bsn-inter/config", () => Locked(() =>
            Results.Ok(new { body = new { businessInteractions = katip.BusinessInteractions } })));

        app.MapPost("/be/bsninter/conf/participant/hasRole", (JsonObject request) => Locked(() =>
        {
            var body = request["body"]!;
            var participantId = (int)body["bsnInterPrtcptId"]!;
            var dataTypeId = (int)body["dataTpId"]!;
            var rowId = (string?)body["rowId"] ?? "";
            var found = Find(katip, participantId, dataTypeId, rowId);
            return Results.Ok(new
            {
                body = new { bsnInterPrtcptId = participantId, rowId, dataTpId = dataTypeId, valid = found != null, title = found?.Title ?? "" }
            });
        }));

        app.MapPost("/be/bsn-inter/submit", (JsonObject request) => Locked(() =>
        {
            var bsnInterId = (string?)request["body"]?["businessInteraction"]?["bsnInterId"];
            var interaction = katip.BusinessInteractions.FirstOrDefault(b => b["key"]?["bsnInterId"]?.ToString() == bsnInterId);
            if (interaction == null || (string?)request["body"]?["operationType"] != "ADD")
                return Fail("İş akışı bulunamadı.");

            var instance = new ContractInstance
            {
                InstanceId = ++katip.LastId,
                ContractId = ++katip.LastId,
                Name = (string?)interaction["name"] ?? ""
            };
            katip.Instances[instance.InstanceId] = instance;
            return Results.Ok(new { responseStatus = "SUCCESS", messages = Array.Empty<string>(), body = InstanceBody(instance) });
        }));

        app.MapPost("/be/quote/updateFlowInstance", (JsonObject request) => Locked(() =>
        {
            var body = request["body"]!;
            var instanceId = (long?)body["quoteKey"]?["businessInteractionInstanceId"] ?? 0;
            if (!katip.Instances.TryGetValue(instanceId, out var instance) || instance.NextStep > PageNames.Length)
                return Fail("Süreç bulunamadı veya tamamlanmış.");

            var step = (int?)body["flowInstancePage"]?["scrOrd"] ?? 0;
            var flowId = (long?)body["flowInstancePage"]?["bsnInterFlowInscId"] ?? 0;
            if (step != instance.NextStep || flowId != FlowId(instance, step))
                return Fail($"Beklenen adım {instance.NextStep}, gönderilen adım {step}.");

            var page = body["page"]!;
            var rowId = (string?)page["participants"]?[0]?["rowId"] ?? "";
            var messages = new List<string>();
            switch (step)
            {
                case 2:
                    instance.Workplace = Find(katip, WorkplaceParticipant, WorkplaceDataType, rowId);
                    if (instance.Workplace == null) return Fail("İşyeri bulunamadı.");
                    break;
                case 3:
                    instance.Physician = Find(katip, PhysicianParticipant, PhysicianDataType, rowId);
                    if (instance.Physician == null) return Fail("Hekim/Uzman bulunamadı.");
                    break;
                case 4:
                    var type = (string?)page["tags"]?["tip"];
                    if (type != "5000" && type != "5001") return Fail("Sözleşme tipi Tam Süreli (5000) veya Kısmi Süreli (5001) olmalıdır.");
                    if (!int.TryParse((string?)page["tags"]?["sure"], out var minutes) || minutes < 1 || minutes > 11700)
                        return Fail("Çalışma süresi 1 ile 11700 dakika arasında olmalıdır.");
                    katip.Contracts.Add(ContractRow(katip, instance, type == "5000" ? "Tam Süreli" : "Kısmi Süreli", minutes));
                    messages.Add($"Sözleşme başarıyla oluşturuldu. Sözleşme No: {instance.ContractId}");
                    break;
            }

            instance.NextStep++;
            return Results.Ok(new { responseStatus = "SUCCESS", messages, body = InstanceBody(instance) });
        }));

        app.MapPost("/be/bsn-inter-instance/hizmet-sozlesmesi-surec-view/ongoing", () => Locked(() =>
        {
            var rows = katip.Contracts.OrderByDescending(c => (long)c["sozlesmeId"]!).ToList();
            return Results.Ok(new { body = new { tableData = rows, totalRowCount = rows.Count } });
        }));
    }

    private static ParticipantRow? Find(IsgKatipData katip, int participantId, int dataTypeId, string rowId)
    {
        var rows = (participantId, dataTypeId) switch
        {
            (WorkplaceParticipant, WorkplaceDataType) => katip.Workplaces,
            (PhysicianParticipant, PhysicianDataType) => katip.Physicians,
            _ => new List<ParticipantRow>()
        };
        return rows.FirstOrDefault(r => r.RowId == rowId.Trim());
    }

    private static long FlowId(ContractInstance instance, int step) => instance.InstanceId * 10 + step;

    private static IResult Fail(string message)
        => Results.Ok(new { responseStatus = "FAIL", messages = new[] { message }, body = (object?)null });

    // The instance as İSG-KATİP answers it: its ids and the flow pages still to be done.
    private static object InstanceBody(ContractInstance instance) => new
    {
        businessInteractionInstanceId = instance.InstanceId,
        cardInstance = new { contrId = instance.ContractId, stId = 90 },
        flowInstances = Enumerable.Range(instance.NextStep, Math.Max(0, PageNames.Length - instance.NextStep + 1)).Select(step => new
        {
            flowInstancePage = new
            {
                bsnInterFlowInscId = FlowId(instance, step),
                bsnInterFlowPgId = 9000 + step,
                name = PageNames[step - 1],
                scrOrd = step,
                postActnStId = 0,
                businessInteractionFlowPage = new
                {
                    businessInteractionFlowPageOperations = new[] { new { bsnInterFlowPgOperId = 7000 + step, operActionTypeId = 10 } },
                    businessInteractionPage = new { shrtCode = $"PAGE_{step}" }
                }
            }
        })
    };

    private static JsonObject ContractRow(IsgKatipData katip, ContractInstance instance, string type, int minutes) => new()
    {
        ["bsnInterInscId"] = instance.InstanceId,
        ["sozlesmeSurecAdi"] = instance.Name,
        ["sozlesmeId"] = instance.ContractId,
        ["gorevlendirilenKisiTckn"] = long.Parse(instance.Physician!.RowId),
        ["gorevlendirilenKisiAdSoyad"] = instance.Physician.Title,
        ["hizmetVerenIsyeriUnvani"] = katip.ProviderTitle,
        ["hizmetAlanIsyeriUnvani"] = instance.Workplace!.Title,
        ["hizmetAlanIsyeriSgkDetsisNo"] = instance.Workplace.RowId,
        ["calismaSuresi"] = minutes,
        ["sozlesmeTipi"] = type,
        ["sozlesmeBaslangicTarihi"] = DateTime.Today.ToString("yyyy-MM-dd"),
        ["sozlesmeDurumu"] = "Onay Bekliyor"
    };
}
