using Newtonsoft.Json;

namespace KatipBrowser.Models;

public class BsnInterSubmitResponse
{
    [JsonProperty("businessInteractionInstanceId")]
    public long BusinessInteractionInstanceId { get; set; }

    [JsonProperty("cardInstance")]
    public CardInstance? CardInstance { get; set; }

    [JsonProperty("flowInstances")]
    public List<FlowInstance> FlowInstances { get; set; } = new();
}

public class CardInstance
{
    [JsonProperty("contrId")]
    public long ContrId { get; set; }

    [JsonProperty("stId")]
    public int StId { get; set; }
}

public class FlowInstance
{
    [JsonProperty("bsnInterFlowInscId")]
    public long BsnInterFlowInscId { get; set; }

    [JsonProperty("bsnInterFlowPgId")]
    public int BsnInterFlowPgId { get; set; }

    [JsonProperty("scrOrd")]
    public int ScrOrd { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    [JsonProperty("postActnStId")]
    public int PostActnStId { get; set; }

    [JsonProperty("isAutoComp")]
    public int? IsAutoComp { get; set; }

    [JsonProperty("isPnr")]
    public int? IsPnr { get; set; }
}

public class HasRoleBody
{
    [JsonProperty("bsnInterPrtcptId")]
    public int BsnInterPrtcptId { get; set; }

    [JsonProperty("rowId")]
    public string RowId { get; set; } = string.Empty;

    [JsonProperty("dataTpId")]
    public int DataTpId { get; set; }
}

public class HasRoleResponse
{
    [JsonProperty("bsnInterPrtcptId")]
    public int BsnInterPrtcptId { get; set; }

    [JsonProperty("rowId")]
    public string RowId { get; set; } = string.Empty;

    [JsonProperty("dataTpId")]
    public int DataTpId { get; set; }

    [JsonProperty("valid")]
    public bool Valid { get; set; }

    [JsonProperty("title")]
    public string Title { get; set; } = string.Empty;
}

public class BsnInterConfigBody
{
    [JsonProperty("surecTuru")]
    public int SurecTuru { get; set; } = 10001;
}

public class BsnInterConfigResponse
{
    [JsonProperty("businessInteractions")]
    public List<BusinessInteractionConfig> BusinessInteractions { get; set; } = new();
}

public class BusinessInteractionConfig
{
    [JsonProperty("menuId")]
    public int MenuId { get; set; }

    [JsonProperty("stId")]
    public int StId { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    [JsonProperty("key")]
    public BsnInterKey Key { get; set; } = new();
}

public class BsnInterKey
{
    [JsonProperty("bsnInterId")]
    public int BsnInterId { get; set; }

    [JsonProperty("verNo")]
    public int VerNo { get; set; }
}

public class OngoingSozlesmelerBody
{
    [JsonProperty("pageIndex")]
    public int PageIndex { get; set; }

    [JsonProperty("sortOrder")]
    public string SortOrder { get; set; } = "DESC";

    [JsonProperty("pageSize")]
    public int PageSize { get; set; } = 100;

    [JsonProperty("filters")]
    public List<object> Filters { get; set; } = new();

    [JsonProperty("sortColumn")]
    public string SortColumn { get; set; } = "sozlesmeId";
}

public class OngoingSozlesmelerResponse
{
    [JsonProperty("tableData")]
    public List<SozlesmeSurecRow> TableData { get; set; } = new();

    [JsonProperty("totalRowCount")]
    public int TotalRowCount { get; set; }
}

public class SozlesmeSurecRow
{
    [JsonProperty("bsnInterInscId")]
    public long BsnInterInscId { get; set; }

    [JsonProperty("sozlesmeSurecAdi")]
    public string SozlesmeSurecAdi { get; set; } = string.Empty;

    [JsonProperty("sozlesmeId")]
    public long SozlesmeId { get; set; }

    [JsonProperty("gorevlendirilenKisiTckn")]
    public long GorevlendirilenKisiTckn { get; set; }

    [JsonProperty("gorevlendirilenKisiAdSoyad")]
    public string GorevlendirilenKisiAdSoyad { get; set; } = string.Empty;

    [JsonProperty("hizmetVerenIsyeriUnvani")]
    public string HizmetVerenIsyeriUnvani { get; set; } = string.Empty;

    [JsonProperty("hizmetAlanIsyeriUnvani")]
    public string HizmetAlanIsyeriUnvani { get; set; } = string.Empty;

    [JsonProperty("hizmetAlanIsyeriSgkDetsisNo")]
    public string HizmetAlanIsyeriSgkDetsisNo { get; set; } = string.Empty;

    [JsonProperty("calismaSuresi")]
    public int CalismaSuresi { get; set; }

    [JsonProperty("sozlesmeTipi")]
    public string SozlesmeTipi { get; set; } = string.Empty;

    [JsonProperty("sozlesmeBaslangicTarihi")]
    public string? SozlesmeBaslangicTarihi { get; set; }

    [JsonProperty("sozlesmeDurumu")]
    public string SozlesmeDurumu { get; set; } = string.Empty;
}
