/*
 * Drives a multi-step contract-creation workflow against the ISG-KATIP HTTP API and offers a few
 * lookup calls around it. Every request goes through PostJsonAsync, which attaches the token given
 * to SetToken, logs the request and response to a text file and returns the raw JSON as a JObject;
 * PostAsync adds typed deserialization on top of it for the lookup methods. CreateSozlesmeAsync
 * submits an ADD operation, reads the returned flow pages into FlowMeta records, then posts four
 * pages in order through BuildUpdateBody. Each of the first three replies is checked by
 * CheckResponseStatus and fed to UpdateFlowsFromResponse before the next step. Progress goes out
 * through optional callbacks, and the final outcome is returned in a result object instead of
 * being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using KatipBrowser.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KatipBrowser.Services
{
    /// <summary>
    /// İSG-KATİP API ile iletişim kuran servis
    /// </summary>
    public class IsgKatipApiService
    {
        /// <summary>
        /// Evaluated on every access, so a change to the environment variable takes effect on the
        /// next request; when the variable is unset the built-in default address is used.
        /// </summary>
        private static string BaseUrl => Environment.GetEnvironmentVariable("KATIPBROWSER_ISGKATIP_URL") ?? "https://isgkatip.csgb.gov.tr/be";
        /// <summary>
        /// One client per service instance, reused by every call; the Accept and User-Agent
        /// defaults set in the constructor therefore apply to all requests.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Empty until SetToken is called. PostJsonAsync reads it on each request, so a token set
        /// later is used by the next call without rebuilding the client.
        /// </summary>
        private string _katipToken = string.Empty;

        /// <summary>
        /// Builds the shared client with JSON Accept and a browser-style User-Agent header; no
        /// token is attached here because the token is added per request.
        /// </summary>
        public IsgKatipApiService()
        {
            _httpClient = new HttpClient();
            _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0");
        }

        /// <summary>
        /// Replaces the token used by all later requests; no check is made on the value, so passing
        /// null or an empty string makes HasToken false again.
        /// </summary>
        public void SetToken(string token) => _katipToken = token;
        /// <summary>
        /// True for any non-empty value, including whitespace-only strings, since only null and
        /// empty are rejected.
        /// </summary>
        public bool HasToken => !string.IsNullOrEmpty(_katipToken);


        // =====================================================================
        // GENEL HTTP HELPER
        // =====================================================================

        /// <summary>T yanıt tipini belirlemek zorunda olmadan - API ham JSON döndürür</summary>
        private async Task<JObject> PostJsonAsync(string endpoint, string jsonBody)
        {
            // Endpoints are passed without a leading slash and joined with one, e.g.
            // "bsn-inter/config" becomes BaseUrl + "/bsn-inter/config".
            var url = $"{BaseUrl}/{endpoint}";
            var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = content;
            // The token goes on the request, not in DefaultRequestHeaders, so each call carries
            // whatever _katipToken holds at that moment. The header is attached even when no token
            // has been set.
            request.Headers.TryAddWithoutValidation("token", _katipToken);
            
            // DETAYLI API LOG
            LogToFile($"\n{new string('=', 80)}");
            // Timestamps use local time with milliseconds so that request and response entries can
            // be paired in the log when steps run back to back.
            LogToFile($"[{DateTime.Now:HH:mm:ss.fff}] POST {endpoint}");
            LogToFile($"URL: {url}");
            // Only the presence of a token is logged; its value is written as a fixed mask.
            LogToFile($"TOKEN: {(string.IsNullOrEmpty(_katipToken) ? "(yok)" : "***")}");
            // FormatJson indents the body for the log only; the compact jsonBody is what is
            // actually sent.
            LogToFile($"REQUEST BODY:\n{FormatJson(jsonBody)}");
            
            // Transport failures surface as exceptions from SendAsync and are not caught here;
            // CreateSozlesmeAsync's outer catch turns them into a failed result, while the lookup
            // methods let them reach their callers.
            var response = await _httpClient.SendAsync(request);
            // The body is read before the status check so that error responses are still logged in
            // full and can be quoted in the exception below.
            var responseBody = await response.Content.ReadAsStringAsync();
            // The status is logged before deciding success, so even rejected calls leave their
            // response text in the log file.
            LogToFile($"\n[{DateTime.Now:HH:mm:ss.fff}] RESPONSE ({response.StatusCode}):");
            LogToFile(FormatJson(responseBody));
            LogToFile(new string('=', 80));


            // Any non-2xx status becomes a plain Exception that carries the status code and raw
            // body. A 2xx reply whose body is not a JSON object makes the parse below throw
            // instead.
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"ISG-KATIP API Hatası: {response.StatusCode} - {responseBody}");
            }

            // Yanıtı JObject olarak parse et (serileştirme sorunları olmadan)
            return JObject.Parse(responseBody);
        }

        /// <summary>Typed JSON POST - sadece istek/yanıt tipleri bilinince kullanılır</summary>
        private async Task<T?> PostAsync<T>(string endpoint, object body)
        {
            // Serializes the request model with Newtonsoft and hands the string to PostJsonAsync,
            // so typed calls share the same token header, logging and error handling as raw ones.
            var jsonBody = JsonConvert.SerializeObject(body);
            var jobject = await PostJsonAsync(endpoint, jsonBody);
            // Maps the parsed object onto T; HTTP and parse errors have already been thrown by
            // PostJsonAsync before this line runs.
            return jobject.ToObject<T>();
        }

        /// <summary>
        /// Appends one line per call. Every file error is swallowed, so a missing or locked log
        /// file never interrupts an API request.
        /// </summary>
        private void LogToFile(string msg)
        {
            try
            {
                System.IO.File.AppendAllText(LogFilePath, msg + "\n");
            }
            catch { }
        }

        /// <summary>
        /// Used only for logging. It returns indented JSON when the text parses and the original
        /// text otherwise, e.g. an empty body or an HTML error page is logged unchanged.
        /// </summary>
        private string FormatJson(string json)
        {
            try
            {
                return JToken.Parse(json).ToString(Formatting.Indented);
            }
            catch
            {
                return json;
            }
        }

        // =====================================================================
        // KONFİGÜRASYON
        // =====================================================================

        /// <summary>
        /// Kullanıcının iş akış konfigürasyonunu (İş Akışları, olası adımlar vs.) çeker
        /// Hizmet sözleşmesi ile ilgili olanları ID=90 filtreleyip döndürür
        /// </summary>
        public async Task<List<BusinessInteractionConfig>> GetSozlesmeTurleriAsync()
        {
            // Requests the configuration for the fixed process type value carried in SurecTuru;
            // the reply lists every business interaction it returns.
            var req = new IsgKatipRequest<BsnInterConfigBody>
            {
                Body = new BsnInterConfigBody { SurecTuru = 10001 }
            };

            // A reply without a body or interaction list produces an empty list below rather than
            // null.
            var resp = await PostAsync<IsgKatipResponse<BsnInterConfigResponse>>("bsn-inter/config", req);
            if (resp?.Body?.BusinessInteractions != null)
            {
                // Keeps only interactions whose StId equals 90 and drops all others.
                return resp.Body.BusinessInteractions.Where(b => b.StId == 90).ToList();
            }
            return new List<BusinessInteractionConfig>();
        }

        /// <summary>
        /// Bir işletme (bsnInterPrtcptId) için (rowId = SGK No, dataTpId = 280) vb. bilgilerin geçerliliğini doğrular.
        /// Geçerli değilse null döndürür.
        /// </summary>
        public async Task<HasRoleResponse?> ValidateParticipantAsync(int bsnInterPrtcptId, string rowId, int dataTpId)
        {
            // The three arguments are passed through unchanged. CreateSozlesmeAsync calls this
            // once for the workplace and once for the physician, each time with its own
            // participant id and data type pair.
            var req = new IsgKatipRequest<HasRoleBody>
            {
                Body = new HasRoleBody { BsnInterPrtcptId = bsnInterPrtcptId, RowId = rowId, DataTpId = dataTpId }
            };

            var resp = await PostAsync<IsgKatipResponse<HasRoleResponse>>("bsninter/conf/participant/hasRole", req);
            // Valid is compared with true, so a missing or null flag counts as invalid; callers
            // therefore receive either a response with Valid true or null.
            if (resp?.Body != null && resp.Body.Valid == true)
            {
                return resp.Body;
            }
            return null;
        }

        /// <summary>
        /// Devam eden hizmet sözleşmesi süreçlerini çeker
        /// </summary>
        public async Task<OngoingSozlesmelerResponse?> GetOngoingSozlesmelerAsync()
        {
            // Sends an empty body object; the endpoint alone selects the ongoing service-contract
            // view.
            var req = new IsgKatipRequest<OngoingSozlesmelerBody>
            {
                Body = new OngoingSozlesmelerBody()
            };
            var resp = await PostAsync<IsgKatipResponse<OngoingSozlesmelerResponse>>("bsn-inter-instance/hizmet-sozlesmesi-surec-view/ongoing", req);
            // Returns null when the reply has no body; HTTP and parse failures still throw from
            // PostJsonAsync.
            return resp?.Body;
        }

        /// <summary>
        /// Yeni bir hizmet sözleşmesi sürecini (Sözleşme Oluşturma) uçtan uca başlatır.
        /// Sonuçta AuditStatus "Completed", "Started" veya "Failed" olur.
        /// </summary>
        public async Task<SozlesmeOlusturmaResult> CreateSozlesmeAsync(
            string bsnInterId,
            string sgkDetsisNo,
            string hekimTc,
            string sozlesmeTipiCharValId,
            string calismaSuresiDk,
            string businessInteractionName,
            Action<string>? onProgress = null,
            Func<long, long, Task>? onStarted = null)
        {
            // Filled in step by step. InstanceId and ContractId are set right after the submit, so
            // a run that fails later still reports which instance it created.
            var result = new SozlesmeOlusturmaResult();

            
            // Wraps the whole workflow so that any thrown exception, from HTTP, a missing flow or
            // a failed check, ends in a returned result instead of escaping to the caller.
            try
            {
                // Log dosyasını sıfırla
                try
                {
                    // Overwrites the log at the start of each run, so the file holds only the
                    // latest creation attempt plus any calls made after it; write errors are
                    // ignored.
                    System.IO.File.WriteAllText(LogFilePath, $"=== ISG-KATIP API LOG ===\nTarih: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\nbsnInterId: {bsnInterId}\nSGK: {sgkDetsisNo}\nHekim TC: {hekimTc}\nTip: {sozlesmeTipiCharValId}\nSüre: {calismaSuresiDk}\nAdı: {businessInteractionName}\n\n");
                }
                catch { }

            // =================================================================
            // ADIM 1: Sözleşme Sürecini Başlat (submit ADD)
            // =================================================================
            onProgress?.Invoke("🔄 Sözleşme süreci başlatılıyor...");

            // The ADD submit carries only the interaction id; the server replies with the new
            // instance, its contract card and the flow pages that steps 2–5 post back.
            var submitBody = new JObject
            {
                ["body"] = new JObject
                {
                    ["businessInteraction"] = new JObject { ["bsnInterId"] = bsnInterId },
                    ["operationType"] = "ADD"
                }
            };

            // Unlike the lookup calls, this uses raw JSON, so field names in the payload are
            // exactly as written here and not subject to serializer settings.
            var submitResp = await PostJsonAsync("bsn-inter/submit", submitBody.ToString());
            var submitData = submitResp["body"] as JObject;
            // A reply without a body object stops the run here, before any id is recorded.
            if (submitData == null) throw new Exception("Submit yanıtı boş");

            // The instance id links every later page post to this process through quoteKey and the
            // pages' businessInteractionInstanceId.
            long instanceId = submitData.Value<long>("businessInteractionInstanceId");
            result.InstanceId = instanceId;

            // contrId'yi cardInstance → contrId'den al
            long contrId = 0;
            // The contract id comes from cardInstance; when that object is absent contrId stays 0
            // and onStarted is not invoked.
            var cardInstance = submitData["cardInstance"] as JObject;
            if (cardInstance != null)
                contrId = cardInstance.Value<long>("contrId");
            result.ContractId = contrId;

            // contrId ilk anda geldiği an kaydedilmesi için bildir
            if (contrId > 0 && instanceId > 0 && onStarted != null)
            {
                // Awaited before continuing, so the caller can persist the ids before any page is
                // posted; an exception thrown by the callback ends the run as a failure through
                // the outer catch.
                await onStarted(contrId, instanceId);
            }

            // flowInstances array'inden flow meta'larını çek
            var flowInstances = submitData["flowInstances"] as JArray;
            // Counts raw array entries. Entries without a flowInstancePage are skipped in the loop
            // below, so the parsed list can still hold fewer than four flows.
            if (flowInstances == null || flowInstances.Count < 4)
                throw new Exception($"flowInstances yetersiz: {flowInstances?.Count ?? 0} (min 4 gerekli)");

            var flows = new List<FlowMeta>();
            // Copies each flow page's ids and flags into a FlowMeta; BuildUpdateBody later echoes
            // these values back so the server can match the posted page to its flow instance.
            foreach (var flowToken in flowInstances)
            {
                var fip = flowToken["flowInstancePage"] as JObject;
                if (fip == null) continue;

                var flow = new FlowMeta
                {
                    BsnInterFlowInscId = fip.Value<long>("bsnInterFlowInscId"),
                    BsnInterFlowPgId   = fip.Value<int>("bsnInterFlowPgId"),
                    Name               = fip.Value<string>("name") ?? "",
                    ScrOrd             = fip.Value<int>("scrOrd"),
                    PostActnStId       = fip.Value<int>("postActnStId"),
                    IsAutoComp         = fip.Value<int?>("isAutoComp"),
                    IsPnr              = fip.Value<int?>("isPnr"),
                };

                var bip = fip["businessInteractionFlowPage"] as JObject;
                if (bip != null)
                {
                    var ops = bip["businessInteractionFlowPageOperations"] as JArray;
                    // Only the first operation of a page is used. If it exists but lacks a key,
                    // Value<int> yields 0; the fallback of 10 applies only when the entry is not
                    // an object, and BuildUpdateBody also replaces a 0 action type with 10.
                    if (ops?.Count > 0)
                    {
                        var op = ops[0] as JObject;
                        flow.OperationId      = op?.Value<int>("bsnInterFlowPgOperId") ?? 0;
                        flow.OperActionTypeId = op?.Value<int>("operActionTypeId") ?? 10;
                    }

                    var bp = bip["businessInteractionPage"] as JObject;
                    // PageShrtCode is captured only during this initial parse; the refresh in
                    // UpdateFlowsFromResponse does not set it.
                    if (bp != null)
                        flow.PageShrtCode = bp.Value<string>("shrtCode") ?? "";
                }

                flows.Add(flow);
            }

            onProgress?.Invoke($"✅ Süreç başlatıldı (ID: {instanceId}, Sözleşme: {result.ContractId}, Adım: {flows.Count})");

            // =================================================================
            // ADIM 2: BİLGİLENDİRME SAYFASI (SA: Flow 1, scrOrd=1)
            // =================================================================
            onProgress?.Invoke("🔄 Bilgilendirme sayfası onaylanıyor...");

            // Prefers the flow with scrOrd 1 and otherwise takes the first parsed flow; if no flow
            // was parsed, flows[0] throws and the run ends through the outer catch.
            var flow1 = flows.FirstOrDefault(f => f.ScrOrd == 1) ?? flows[0];
            // Warning-page payload: the page id and name come from the selected flow, while the
            // remaining ids and audit fields are fixed values sent unchanged on every run.
            var page1 = new JObject
            {
                ["type"]                       = "isg.katip.common.dto.bsninter.BusinessInteractionPageWarningDTO",
                ["isActv"]                     = 1,
                ["cdate"]                      = "2025-04-06T22:36:43.604",
                ["cuser"]                      = 5675110,
                ["uuser"]                      = 5675110,
                ["isLocked"]                   = false,
                ["bsnInterPgWrngId"]           = 8334,
                ["bsnInterPgId"]               = flow1.BsnInterFlowPgId,
                ["form_tmplt_id"]              = 1,
                ["name"]                       = flow1.Name,
                ["descr"]                      = "Warning Page",
                ["isApprvPg"]                  = 1,
                ["warningMediaDTOList"]        = new JArray(),
                ["businessInteractionName"]    = businessInteractionName,
                ["businessInteractionInstanceId"] = instanceId
            };

            // Build, post, check, refresh must stay in this order: the check throws before a
            // failed reply can overwrite the flow list, and the refresh supplies the flow ids that
            // the next step selects from.
            var updateBody1 = BuildUpdateBody(instanceId, flow1, page1);
            var resp1 = await PostJsonAsync("quote/updateFlowInstance", updateBody1);
            CheckResponseStatus(resp1, onProgress);
            // Replaces the contents of flows with the flow instances in this reply, so later
            // FirstOrDefault lookups see the server's current list rather than the one from the
            // submit.
            UpdateFlowsFromResponse(resp1, flows);

            onProgress?.Invoke("✅ Bilgilendirme sayfası geçildi");

            // =================================================================
            // ADIM 3: İŞYERİ DOĞRULAMA VE SEÇİMİ (SA: Flow 2, scrOrd=2)
            // =================================================================
            onProgress?.Invoke($"🔄 İşyeri doğrulanıyor ({sgkDetsisNo})...");
            // Checks the SGK number with the same participant id and data type that the page 2
            // participant entry declares, so the rowId returned here fits that entry.
            var isyeriResult = await ValidateParticipantAsync(13498, sgkDetsisNo, 280);
            // A null result already covers an invalid participant; either case throws, and the
            // message names the SGK number that failed.
            if (isyeriResult == null || !isyeriResult.Valid)
                throw new Exception($"İşyeri doğrulanamadı: SGK No={sgkDetsisNo}");

            result.IsyeriTitle = isyeriResult.Title;
            result.IsyeriRowId = isyeriResult.RowId;
            onProgress?.Invoke($"✅ İşyeri doğrulandı: {isyeriResult.Title}");

            onProgress?.Invoke("🔄 İşyeri seçimi onaylanıyor...");
            // Falls back to a name match when no flow has scrOrd 2; if nothing matches, First
            // throws InvalidOperationException, which the outer catch reports as the error
            // message.
            var flow2 = flows.FirstOrDefault(f => f.ScrOrd == 2) ?? flows.First(f => f.Name.Contains("İşyeri") || f.Name.Contains("isyeri"));
            // Participant-page payload naming the workplace; rowId comes from the validation just
            // done.
            var page2 = new JObject
            {
                ["type"]                       = "isg.katip.common.dto.bsninter.participant.BusinessInteractionPageParticipantDTO",
                ["isActv"]                     = 1,
                ["cdate"]                      = "2025-04-06T22:36:43.622",
                ["cuser"]                      = 5675110,
                ["uuser"]                      = 5675110,
                ["isLocked"]                   = false,
                ["bsnInterPgPrtcptId"]         = 6205,
                ["name"]                       = flow2.Name,
                ["descr"]                      = "Participant Page",
                ["participants"]               = new JArray
                {
                    new JObject
                    {
                        ["isActv"]                     = 1,
                        ["cdate"]                      = "2025-04-06T22:36:43.623",
                        ["cuser"]                      = 5675110,
                        ["uuser"]                      = 5675110,
                        ["bsnInterPgPrtcptItemId"]     = 6205,
                        ["bsnInterPrtcptId"]           = 13498,
                        ["participantDataTypeId"]      = 280,
                        ["ruleSetId"]                  = 642,
                        ["verNo"]                      = 1,
                        ["name"]                       = "Sözleşme Yapılacak İşyeri",
                        ["participantName"]            = "isyeri",
                        ["rowId"]                      = isyeriResult.RowId,
                        ["dataTpId"]                   = 280
                    }
                },
                ["businessInteractionName"]    = businessInteractionName,
                ["businessInteractionInstanceId"] = instanceId,
                ["tarafBilgisi"]               = $"{isyeriResult.RowId},280"
            };

            // The participant type of this page makes BuildUpdateBody add the descr, isAutoComp
            // and isPnr fields to the flow page.
            var updateBody2 = BuildUpdateBody(instanceId, flow2, page2);
            var resp2 = await PostJsonAsync("quote/updateFlowInstance", updateBody2);
            CheckResponseStatus(resp2, onProgress);
            UpdateFlowsFromResponse(resp2, flows);

            onProgress?.Invoke("✅ İşyeri seçimi tamamlandı");

            // =================================================================
            // ADIM 4: HEKİM/UZMAN DOĞRULAMA VE SEÇİMİ (SA: Flow 3, scrOrd=3)
            // =================================================================
            onProgress?.Invoke($"🔄 Hekim/Uzman doğrulanıyor (TC: {hekimTc})...");
            // Same validation pattern as the workplace, but with the physician's participant id
            // and data type, keyed by the TC number.
            var hekimResult = await ValidateParticipantAsync(13499, hekimTc, 300);
            if (hekimResult == null || !hekimResult.Valid)
                throw new Exception($"Hekim/Uzman doğrulanamadı: TC={hekimTc}");

            result.HekimTitle = hekimResult.Title;
            result.HekimRowId = hekimResult.RowId;
            onProgress?.Invoke($"✅ Hekim/Uzman doğrulandı: {hekimResult.Title}");

            onProgress?.Invoke("🔄 Hekim/Uzman seçimi onaylanıyor...");
            // Same selection rule as step 3: scrOrd 3 first, then a name containing "Hekim" or
            // "hekim", otherwise an exception.
            var flow3 = flows.FirstOrDefault(f => f.ScrOrd == 3) ?? flows.First(f => f.Name.Contains("Hekim") || f.Name.Contains("hekim"));
            // Participant-page payload naming the physician. Its tarafBilgisi still carries the
            // workplace rowId and data type, not the physician's.
            var page3 = new JObject
            {
                ["type"]                       = "isg.katip.common.dto.bsninter.participant.BusinessInteractionPageParticipantDTO",
                ["isActv"]                     = 1,
                ["cdate"]                      = "2025-04-06T22:36:43.634",
                ["cuser"]                      = 5675110,
                ["uuser"]                      = 5675110,
                ["isLocked"]                   = false,
                ["bsnInterPgPrtcptId"]         = 6206,
                ["name"]                       = flow3.Name,
                ["descr"]                      = "Participant Page",
                ["participants"]               = new JArray
                {
                    new JObject
                    {
                        ["isActv"]                     = 1,
                        ["cdate"]                      = "2025-04-06T22:36:43.635",
                        ["cuser"]                      = 5675110,
                        ["uuser"]                      = 5675110,
                        ["bsnInterPgPrtcptItemId"]     = 6206,
                        ["bsnInterPrtcptId"]           = 13499,
                        ["participantDataTypeId"]      = 300,
                        ["ruleSetId"]                  = 661,
                        ["verNo"]                      = 1,
                        ["name"]                       = "Görevlendirilecek İşyeri Hekimi",
                        ["participantName"]            = "ih",
                        ["rowId"]                      = hekimResult.RowId,
                        ["dataTpId"]                   = 300
                    }
                },
                ["businessInteractionName"]    = businessInteractionName,
                ["businessInteractionInstanceId"] = instanceId,
                ["tarafBilgisi"]               = $"{isyeriResult.RowId},280"
            };

            // Posted and checked the same way as pages 1 and 2; the flow list is refreshed once
            // more before the form step selects flow 4.
            var updateBody3 = BuildUpdateBody(instanceId, flow3, page3);
            var resp3 = await PostJsonAsync("quote/updateFlowInstance", updateBody3);
            CheckResponseStatus(resp3, onProgress);
            UpdateFlowsFromResponse(resp3, flows);

            onProgress?.Invoke("✅ Hekim/Uzman seçimi tamamlandı");

            // =================================================================
            // ADIM 5: BİLGİ GİRİŞ VE SÖZLEŞME OLUŞTURMA (SA: Flow 4, scrOrd=4)
            // =================================================================
            onProgress?.Invoke("🔄 Sözleşme bilgileri gönderiliyor...");
            // The name fallback needs both "Bilgi" and "Giriş" in the flow name; without a scrOrd
            // 4 flow or such a name, First throws.
            var flow4 = flows.FirstOrDefault(f => f.ScrOrd == 4) ?? flows.First(f => f.Name.Contains("Bilgi") && f.Name.Contains("Giriş"));

            // Sözleşme tipi charValId'yi al (Tam süreli=5, Kısmi süreli=6)
            int calismaCharValId = (sozlesmeTipiCharValId == "5000") ? 5 : 6;

            var page4 = new JObject
            {
                ["type"]                       = "isg.katip.common.dto.bsninter.BusinessInteractionPageFormDTO",
                ["isActv"]                     = 1,
                ["cdate"]                      = "2025-04-06T22:36:43.645",
                ["cuser"]                      = 5675110,
                ["isLocked"]                   = false,
                ["bsnInterPgFormId"]           = 7288,
                ["bsnInterPgId"]               = flow4.BsnInterFlowPgId,
                ["name"]                       = flow4.Name,
                ["descr"]                      = "Form Initialize Page",
                ["businessInteractionPageLayouts"] = new JArray
                {
                    new JObject
                    {
                        // One layout holding the two form characteristics; its ids tie the layout
                        // to the form id set on the page above.
                        ["isActv"]                = 1,
                        ["bsnInterPgLytId"]       = 7309,
                        ["bsnInterPgFormId"]      = 7288,
                        ["name"]                  = "Sözleşme Bilgileri",
                        ["businessInteractionPageChars"] = new JArray
                        {
                            // Sözleşme Tipi (charId=3)
                            new JObject
                            {
                                // Contract-type characteristic; its valueList pairs "5000" with
                                // charValId 5 and "5001" with 6, and the captured value below must
                                // use one of these pairs.
                                ["isActv"]          = 1,
                                ["cdate"]           = "2025-04-06T22:36:43.648",
                                ["cuser"]           = 5675110,
                                ["uuser"]           = 5675110,
                                ["bsnInterPgCharId"] = 8961,
                                ["bsnInterPgLytId"]  = 7309,
                                ["charId"]           = 3,
                                ["name"]             = "Görevlendirme Tipi",
                                ["isOvrdn"]          = 0,
                                ["isOpt"]            = 0,
                                ["tag"]              = "tip",
                                ["isLocked"]         = 0,
                                ["comments"]         = new JArray(),
                                ["gnlChar"] = new JObject
                                {
                                    ["isActv"] = 1, ["cdate"] = "2022-10-24T05:28:06.072",
                                    ["cuser"] = 1, ["charId"] = 3,
                                    ["name"] = "SOZLESME TIPI",
                                    ["descr"] = "Parametre yoktur. GNL_CHAR_VAL tablosundaki char_id = 3 olan kayıtlar listelenir.",
                                    ["shrtCode"] = "SOZLESME_TP",
                                    ["valTpId"] = 10,
                                    ["valDispHintId"] = 723,
                                    ["isSyst"] = 1,
                                    ["valueList"] = new JArray
                                    {
                                        new JObject { ["isActv"]=1,["cdate"]="2022-10-24T05:28:06.568",["cuser"]=1,["charValId"]=5,["charId"]=3,["valLbl"]="Tam Süreli",    ["val"]="5000",["scrOrd"]=1,["shrtCode"]="TAM_SURELI_SOZLESME",   ["isDflt"]=1,["isSyst"]=1,["valDispHint"]="TAM_SURELI_SOZLESME"  },
                                        new JObject { ["isActv"]=1,["cdate"]="2022-10-24T05:28:06.568",["cuser"]=1,["charValId"]=6,["charId"]=3,["valLbl"]="Kısmi Süreli",  ["val"]="5001",["scrOrd"]=2,["shrtCode"]="KISMI_SURELI_SOZLESME", ["isDflt"]=0,["isSyst"]=1,["valDispHint"]="KISMI_SURELI_SOZLESME" }
                                    },
                                    ["valueDisplayHint"] = new JObject { ["isActv"]=1,["gnlTpId"]=723,["gnlTpCodeId"]=720,["name"]="Dropdown",["shrtCode"]="LIST" },
                                    ["valueType"] = new JObject { ["isActv"]=1,["gnlTpId"]=10,["gnlTpCodeId"]=10,["name"]="Number",["shrtCode"]="INT" }
                                },
                                ["historyCapturedGeneralChars"] = new JArray(),
                                ["capturedValue"] = new JObject
                                {
                                    ["capturedValueList"] = new JArray
                                    {
                                        new JObject { ["val"]=sozlesmeTipiCharValId, ["charId"]=3, ["charValId"]=calismaCharValId }
                                    }
                                }
                            },
                            // Çalışma Süresi (charId=4)
                            new JObject
                            {
                                ["isActv"]          = 1,
                                ["cdate"]           = "2025-04-06T22:36:43.649",
                                ["cuser"]           = 5675110,
                                ["uuser"]           = 5675110,
                                ["bsnInterPgCharId"] = 8962,
                                ["bsnInterPgLytId"]  = 7309,
                                ["charId"]           = 4,
                                ["name"]             = "Çalışma Süresi",
                                ["isOvrdn"]          = 0,
                                ["isOpt"]            = 0,
                                ["tag"]              = "sure",
                                ["isLocked"]         = 0,
                                ["comments"]         = new JArray(),
                                ["gnlChar"] = new JObject
                                {
                                    ["isActv"]=1,["cdate"]="2022-10-24T05:28:06.072",["cuser"]=1,
                                    ["charId"]=4,["name"]="CALISMA SURESI",
                                    ["descr"]="Parametre yoktur.",["shrtCode"]="CALISMA_SURESI_DK",
                                    ["valTpId"]=10,["valDispHintId"]=722,["regExprId"]=1012,["isSyst"]=1,
                                    ["valueList"] = new JArray(),
                                    ["valueDisplayHint"] = new JObject { ["isActv"]=1,["gnlTpId"]=722,["gnlTpCodeId"]=720,["name"]="Number Input",["shrtCode"]="INT" },
                                    ["valueType"]        = new JObject { ["isActv"]=1,["gnlTpId"]=10,["gnlTpCodeId"]=10,["name"]="Number",["shrtCode"]="INT" },
                                    ["regExpr"] = new JObject
                                    {
                                        ["isActv"]=1,["regExprId"]=1012,["name"]="Çalışma Süresi",
                                        ["descr"]="Çalışma Süresi",
                                        ["expr"]="^((11700)|(11[0-6][0-9]{2})|(10[0-9]{3})|([1-9][0-9]{3})|([1-9][0-9]{2})|([1-9][0-9]{1})|([1-9]))$",
                                        ["errMsg"]="1 ile 11700 arasında bir değer giriniz.",
                                        ["rsrcKey"]="CALISMA_SURE"
                                    }
                                },
                                ["historyCapturedGeneralChars"] = new JArray(),
                                ["capturedValue"] = new JObject
                                {
                                    ["capturedValueList"] = new JArray
                                    {
                                        new JObject { ["val"]=calismaSuresiDk, ["charId"]=4 }
                                    }
                                }
                            }
                        }
                    }
                },
                ["businessInteractionName"]    = businessInteractionName,
                ["businessInteractionInstanceId"] = instanceId,
                ["tags"] = new JObject
                {
                    ["tip"]  = sozlesmeTipiCharValId,
                    ["sure"] = calismaSuresiDk
                }
            };

            // The final page is judged differently: CheckResponseStatus is not used, and the flow
            // list is not refreshed because no step follows.
            var updateBody4 = BuildUpdateBody(instanceId, flow4, page4);
            var resp4 = await PostJsonAsync("quote/updateFlowInstance", updateBody4);
            // A missing responseStatus becomes an empty string, so the FAIL and ERROR comparisons
            // below are simply false.
            var respStatus = resp4.Value<string>("responseStatus") ?? "";
            
            // Check for soft errors like Null Pointer exceptions in form submission
            var messages4 = resp4["messages"] as JArray;
            // Every message is echoed to onProgress; any message containing "exception", "error"
            // or "null" in any case marks the submission as failed, e.g. "NullPointerException"
            // matches both the first and the third word.
            bool internalError = false;
            if (messages4 != null && messages4.Count > 0)
            {
                foreach (var m in messages4)
                {
                    var msgStr = m.ToString();
                    onProgress?.Invoke($"ℹ️ {msgStr}");
                    if (msgStr.Contains("Exception", StringComparison.OrdinalIgnoreCase) || 
                        msgStr.Contains("error", StringComparison.OrdinalIgnoreCase) ||
                        msgStr.Contains("null", StringComparison.OrdinalIgnoreCase))
                    {
                        internalError = true;
                    }
                }
            }

            // A failure here is recorded in the result rather than thrown, so the outer catch is
            // not reached and ErrorMessage holds a generic text while the server messages went to
            // onProgress.
            if (internalError || respStatus == "FAIL")
            {
                result.AuditStatus = "Failed";
                result.Success = false;
                result.ErrorMessage = "Form gönderimi sırasında API hatası oluştu";
                onProgress?.Invoke("❌ Sözleşme bilgileri gönderilemedi — API hatası");
            }
            else
            {
                // Success requires a message with "başarıyla", whitespace, then a stem like
                // "oluşturul", "kaydedil" or "tamamlan", e.g. "Sözleşme başarıyla oluşturuldu".
                if (messages4 != null && messages4.Any(m => System.Text.RegularExpressions.Regex.IsMatch(m.ToString(), @"başarıyla\s+(?:oluşturul|kaydedil|tamamlan)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)))
                {
                    // Even with a success message, any message containing a negative stem such as
                    // "başarısız" or "oluşturulamad" blocks the Completed status.
                    if (!messages4.Any(m => System.Text.RegularExpressions.Regex.IsMatch(m.ToString(), @"başarısız|oluşturulamad|kaydedilemed|tamamlanamad", System.Text.RegularExpressions.RegexOptions.IgnoreCase)))
                    {
                        // Only this branch sets Success to true; every other path leaves it false.
                        result.Success = true;
                        result.AuditStatus = "Completed";
                        onProgress?.Invoke($"🎉 Sözleşme başarıyla oluşturuldu! (Sözleşme ID: {result.ContractId})");
                    }
                    else
                    {
                        // Without confirmed success, an ERROR status gives Failed and any other
                        // status gives Started, which leaves the instance reported as open rather
                        // than failed.
                        result.AuditStatus = respStatus == "ERROR" ? "Failed" : "Started";
                        result.ErrorMessage = "Katip yanıtında sözleşmenin tamamlandığı doğrulanamadı.";
                    }
                }
                else
                {
                    // Same outcome as the branch above, used when no message confirms success at
                    // all.
                    result.AuditStatus = respStatus == "ERROR" ? "Failed" : "Started";
                    result.ErrorMessage = "Katip yanıtında sözleşmenin tamamlandığı doğrulanamadı.";
                }
            }

            } // try sonu
            catch (Exception ex)
            {
                // AuditStatus is not touched here, so it keeps the value it had when the exception
                // was thrown; the ids recorded after the submit are kept as well.
                result.Success = false;
                result.ErrorMessage = ex.Message;
                onProgress?.Invoke($"❌ HATA: {ex.Message}");
            }

            // Returned in every case; callers read Success, AuditStatus and ErrorMessage instead
            // of catching exceptions.
            return result;
        }

        /// <summary>
        /// Wraps a page into the updateFlowInstance envelope: quoteKey identifies the instance,
        /// flowInstancePage echoes the stored flow metadata, and operation asks the server to move
        /// to the next page.
        /// </summary>
        private string BuildUpdateBody(long instanceId, FlowMeta flow, JObject page)
        {
            var flowInstPage = new JObject
            {
                ["bsnInterFlowInscId"] = flow.BsnInterFlowInscId,
                ["bsnInterFlowPgId"]   = flow.BsnInterFlowPgId,
                ["name"]               = flow.Name,
                ["scrOrd"]             = flow.ScrOrd,
                ["postActnStId"]       = flow.PostActnStId
            };

            // Optional flags are sent only when the server supplied them, so absent values are not
            // posted back as 0.
            if (flow.IsAutoComp.HasValue) flowInstPage["isAutoComp"] = flow.IsAutoComp.Value;
            if (flow.IsPnr.HasValue)      flowInstPage["isPnr"]      = flow.IsPnr.Value;

            // Participant sayfalarında ek sayfa bilgilerini ekle
            var pageType = page.Value<string>("type") ?? "";
            // For participant pages, descr is set and missing flags default to 1; flags the server
            // did supply are kept, e.g. isPnr 0 stays 0.
            if (pageType.Contains("Participant"))
            {
                // SA'daki flow 2-3'te kopyalanan değerler
                flowInstPage["descr"]       = "Participant Page";
                flowInstPage["isAutoComp"]  = flow.IsAutoComp ?? 1;
                flowInstPage["isPnr"]       = flow.IsPnr ?? 1;
            }

            // A zero or negative action type is sent as 10, so a flow whose operation lacked the
            // key still posts a usable action type.
            var operation = new JObject
            {
                ["isActv"]                           = 1,
                ["operationActionType"]              = flow.OperActionTypeId > 0 ? flow.OperActionTypeId : 10,
                ["businessInteractionPageOperationName"]      = "İleri",
                ["businessInteractionPageOperationShortCode"] = "NEXT"
            };

            // The operation id is included only when one was read, i.e. when it is greater than 0.
            if (flow.OperationId > 0)
                operation["businessInteractionPageOperationId"] = flow.OperationId;

            var body = new JObject
            {
                ["body"] = new JObject
                {
                    ["quoteKey"] = new JObject
                    {
                        ["businessInteractionInstanceId"] = instanceId
                    },
                    ["flowInstancePage"] = flowInstPage,
                    ["page"]             = page,
                    ["operation"]        = operation
                }
            };

            // Serialized compactly, which is the form PostJsonAsync sends; the log shows an
            // indented copy.
            return body.ToString(Formatting.None);
        }

        /// <summary>
        /// Treats a reply as failed only when its status is FAIL or ERROR and no message reports
        /// success; a failure throws, which ends CreateSozlesmeAsync through its catch.
        /// </summary>
        private void CheckResponseStatus(JObject resp, Action<string>? onProgress)
        {
            var status   = resp.Value<string>("responseStatus") ?? "";
            var messages = resp["messages"] as JArray;

            // "başarıyla" içeren mesajlar FAIL/ERROR durum kodunu geçersiz kılar
            bool softSuccess = false;
            if (messages != null && messages.Count > 0)
            {
                // Messages containing "başarıyla", or its ASCII spelling, are echoed as successes;
                // messages mentioning an exception are echoed as warnings but do not fail the step
                // by themselves.
                foreach (var m in messages)
                {
                    var msg = m.ToString();
                    if (msg.Contains("başarıyla", StringComparison.OrdinalIgnoreCase) ||
                        msg.Contains("basariyla", StringComparison.OrdinalIgnoreCase))
                    {
                        softSuccess = true;
                        onProgress?.Invoke($"✅ {msg}");
                    }
                    else if (msg.Contains("Exception", StringComparison.OrdinalIgnoreCase))
                    {
                        onProgress?.Invoke($"⚠️ API Uyarı: {msg}");
                    }
                }
            }

            // A success message overrides the status code, e.g. status FAIL with the message
            // "Kayıt başarıyla güncellendi" passes.
            if (softSuccess) return;

            if (status == "FAIL" || status == "ERROR")
            {
                // Only the first message is quoted in the exception; a reply with no messages
                // gives "Bilinmeyen hata".
                var msg = messages?.FirstOrDefault()?.ToString() ?? "Bilinmeyen hata";
                throw new Exception($"API {status}: {msg}");
            }
        }

        /// <summary>
        /// Rebuilds the caller's flow list in place from the reply's flowInstances. When the reply
        /// carries no such array the list is left as it was; an empty array leaves it empty, and
        /// the next step's lookup then throws.
        /// </summary>
        private void UpdateFlowsFromResponse(JObject resp, List<FlowMeta> flows)
        {
            var bodyData = resp["body"] as JObject;
            var flowArr  = bodyData?["flowInstances"] as JArray;
            if (flowArr == null) return;

            // Cleared before refilling, so flows missing from the reply are dropped; this is why
            // later steps fall back to name matching when a scrOrd is absent.
            flows.Clear();
            foreach (var flowToken in flowArr)
            {
                var fip = (flowToken as JObject)?["flowInstancePage"] as JObject;
                if (fip == null) continue;

                var flow = new FlowMeta
                {
                    BsnInterFlowInscId = fip.Value<long>("bsnInterFlowInscId"),
                    BsnInterFlowPgId   = fip.Value<int>("bsnInterFlowPgId"),
                    Name               = fip.Value<string>("name") ?? "",
                    ScrOrd             = fip.Value<int>("scrOrd"),
                    PostActnStId       = fip.Value<int>("postActnStId"),
                    IsAutoComp         = fip.Value<int?>("isAutoComp"),
                    IsPnr              = fip.Value<int?>("isPnr"),
                };

                var bip = fip["businessInteractionFlowPage"] as JObject;
                if (bip != null)
                {
                    var ops = bip["businessInteractionFlowPageOperations"] as JArray;
                    if (ops?.Count > 0)
                    {
                        var op = ops[0] as JObject;
                        flow.OperationId      = op?.Value<int>("bsnInterFlowPgOperId") ?? 0;
                        flow.OperActionTypeId = op?.Value<int>("operActionTypeId") ?? 10;
                    }
                }

                flows.Add(flow);
            }

            // Logs how many flows remain and their scrOrd values, which is the first place to look
            // when a later step cannot find its flow.
            LogToFile($"[FlowUpdate] Kalan flow sayısı: {flows.Count}, scrOrd'lar: {string.Join(", ", flows.Select(f => f.ScrOrd))}");
        }


        /// <summary>
        /// Computed once when the type is first used and shared by all instances; every run writes
        /// to the same file in the user's desktop folder.
        /// </summary>
        private static readonly string LogFilePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "isgkatip_api_log.txt");

        /// <summary>
        /// Snapshot of one flow page from a server reply. BuildUpdateBody copies most of these
        /// values back so the server can match a posted page to its flow instance.
        /// </summary>
        private class FlowMeta
        {
            public long   BsnInterFlowInscId { get; set; }
            public int    BsnInterFlowPgId   { get; set; }
            public string Name               { get; set; } = "";
            public int    ScrOrd             { get; set; }
            public int    PostActnStId       { get; set; }
            public int?   IsAutoComp         { get; set; }
            public int?   IsPnr              { get; set; }
            public int    OperationId        { get; set; }
            public int    OperActionTypeId   { get; set; }
            /// <summary>
            /// Set only from the initial submit reply; BuildUpdateBody does not read it.
            /// </summary>
            public string PageShrtCode       { get; set; } = "";
        }
    }
}
