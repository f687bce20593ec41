/*
 * Wraps every HTTP call the browser makes to three portal services (auth, core and CRM). Bodies
 * are serialized with Newtonsoft.Json and all requests go through one shared HttpClient. A bearer
 * token comes from LoginAsync or SetAuthToken and is kept twice: as the client's default header,
 * used by the generic helpers, and in a field read by the two audited save methods. Those save
 * methods also require CurrentUserId, set by SetAuditUser, to match the caller's user id. The
 * constructor creates an assignment-log queue and a user-info reporter that hold a reference back
 * to this instance, and SetAuditUser prompts the queue to deliver.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using KatipBrowser.Models;

namespace KatipBrowser.Services
{
    /// <summary>
    /// API servisi
    /// </summary>
    public class ApiService
    {
        /// <summary>
        /// Single client for every call; its 30-second timeout and default Authorization header
        /// apply to each request unless that request sets its own header.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Each base URL is re-read from the environment on every access. All three read the same
        /// variable, so once it is set, auth, core and CRM requests all go to that one address; the
        /// three defaults differ only while it is unset.
        /// </summary>
        private static string AuthBaseUrl => Environment.GetEnvironmentVariable("KATIPBROWSER_PORTAL_URL") ?? "https://auth.api.portal.example";
        private static string CoreBaseUrl => Environment.GetEnvironmentVariable("KATIPBROWSER_PORTAL_URL") ?? "https://core.api.portal.example";
        private static string CrmBaseUrl => Environment.GetEnvironmentVariable("KATIPBROWSER_PORTAL_URL") ?? "https://crm.api.portal.example";
        /// <summary>
        /// Raw token for the audited posts; it stays empty until SetAuthToken runs, and while empty
        /// those posts throw UnauthorizedAccessException.
        /// </summary>
        private string _authToken = string.Empty;

        /// <summary>
        /// Audit user id, changed only through SetAuditUser; 0 or a negative value means no user,
        /// and both the save guards and AssignmentLogQueue.FlushAsync then refuse to send.
        /// </summary>
        public int CurrentUserId { get; private set; }
        public AssignmentLogQueue AssignmentLogs { get; }
        public BrowserUserInfoReporter UserInfoReports { get; }

        /// <summary>
        /// Posts a user-info report only for the user currently set by SetAuditUser. The token is
        /// copied to a local first so the value checked is the value sent, and the header is set on
        /// this request alone. Example: CurrentUserId 7, expectedUserId 7 and a token proceed;
        /// expectedUserId 8 or 0, or an empty token, throws before any request is made.
        /// </summary>
        public async Task SaveBrowserUserInfoAsync(KatipBrowser.Models.BrowserUserInfoReport report, int expectedUserId)
        {
            var token = _authToken;
            if (CurrentUserId != expectedUserId || expectedUserId <= 0 || string.IsNullOrEmpty(token))
                throw new System.UnauthorizedAccessException("Rapor kullanıcısının oturumu açık değil.");
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{CoreBaseUrl}/api/KatipBrowserUserInfo");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            request.Content = JsonContent(report);
            using var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// A positive id starts a fire-and-forget flush; the task is discarded, so delivery
        /// failures show up only in the queue's status reports, not here.
        /// </summary>
        public void SetAuditUser(int userId)
        {
            CurrentUserId = userId;
            if (userId > 0) _ = AssignmentLogs.FlushAsync();
        }

        /// <summary>
        /// Delivery target for AssignmentLogQueue.FlushAsync, which passes the user id it captured
        /// when the flush began. If the audit user changed since then, the guard throws and the
        /// queue keeps the file for a later retry. Non-success responses throw
        /// HttpRequestException, which the queue reports as e.g. "HTTP 500".
        /// </summary>
        public async Task SaveAssignmentObservationAsync(
            AssignmentObservation observation,
            int expectedUserId)
        {
            var currentToken = _authToken;
            if (CurrentUserId != expectedUserId || expectedUserId <= 0
                || string.IsNullOrEmpty(currentToken))
            {
                throw new UnauthorizedAccessException(
                    "Kayıt kullanıcısının oturumu açık değil.");
            }

            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                $"{CoreBaseUrl}/api/KatipContractAssignmentLogs");
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Bearer",
                    currentToken);
            request.Content = JsonContent(observation);
            using var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
        }
        /// <summary>
        /// Both helper objects are created before _httpClient is assigned and receive this
        /// instance; the queue's timer first fires 30 seconds later.
        /// </summary>
        public ApiService()
        {
            AssignmentLogs=new AssignmentLogQueue(this); UserInfoReports=new BrowserUserInfoReporter(this, null, null, null);
            var handler = new HttpClientHandler();
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        /// <summary>
        /// Sets both token copies; the generic helpers rely only on the default header, the audited
        /// posts only on the field.
        /// </summary>
        public void SetAuthToken(string token)
        {
            _authToken = token;
            _httpClient.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }

        // ========== Generic JSON Helper ==========

        private StringContent JsonContent(object obj)
        {
            // Default serializer settings: property names as declared and null members written
            // out; content type is application/json with a UTF-8 charset.
            var json = JsonConvert.SerializeObject(obj);
            return new StringContent(json, Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// GET with the default headers, deserializing the body into T; an empty body or a literal
        /// null yields null.
        /// </summary>
        private async Task<T?> GetAsync<T>(string url)
        {
            try
            {
                var response = await _httpClient.GetAsync(url);
                
                // Checked before EnsureSuccessStatusCode so an expired session gets its own
                // exception type and re-login message; other error codes become
                // HttpRequestException carrying StatusCode, which GetBranchKatipTokenAsync filters
                // on.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    throw new UnauthorizedAccessException("Oturum süresi dolmuş. Lütfen tekrar giriş yapın.");
                }
                
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<T>(content);
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Unlike GetAsync, 401 is not mapped here and arrives as HttpRequestException. A null body
        /// sends a POST with no content.
        /// </summary>
        private async Task<T?> PostAsync<T>(string url, object? body = null)
        {
            try
            {
                HttpContent? content = body != null ? JsonContent(body) : null;
                var response = await _httpClient.PostAsync(url, content);
                response.EnsureSuccessStatusCode();
                var responseContent = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<T>(responseContent);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same as the generic overload but ignores the response body.
        /// </summary>
        private async Task PostAsync(string url, object? body = null)
        {
            try
            {
                HttpContent? content = body != null ? JsonContent(body) : null;
                var response = await _httpClient.PostAsync(url, content);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Always sends a JSON body; a non-success status throws HttpRequestException.
        /// </summary>
        private async Task PutAsync(string url, object body)
        {
            try
            {
                var content = JsonContent(body);
                var response = await _httpClient.PutAsync(url, content);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception)
            {
                throw;
            }
        }

        // ========== Auth Endpoints ==========

        /// <summary>
        /// Kullanıcı girişi - { userName, password }
        /// </summary>
        public async Task<LoginResponse?> LoginAsync(LoginRequest request)
        {
            // Posts directly rather than through PostAsync so the token can be captured; a 401 for
            // wrong credentials surfaces as HttpRequestException, not UnauthorizedAccessException.
            var response = await _httpClient.PostAsync($"{AuthBaseUrl}/api/Auth/login", JsonContent(request));
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<LoginResponse>(content);
            // Only a non-null token is stored, so a response without one leaves any earlier token
            // in place. CurrentUserId is not touched here; the audit user is set separately
            // through SetAuditUser.
            if (result?.Token != null)
            {
                SetAuthToken(result.Token);
            }
            return result;
        }

        /// <summary>
        /// Kullanıcının şube erişimlerini getir
        /// GET /api/UserBranchAccess/user/{userId}/branches
        /// </summary>
        public async Task<UserBranchAccessResponse?> GetUserBranchesAsync(int userId)
        {
            return await GetAsync<UserBranchAccessResponse>(
                $"{AuthBaseUrl}/api/UserBranchAccess/user/{userId}/branches");
        }

        /// <summary>
        /// Şubeye ait Katip credential'larını getir
        /// GET /api/BranchKatipCredential/branch/{branchId}
        /// </summary>
        public async Task<List<Credential>> GetBranchCredentialsAsync(int branchId)
        {
            // A null body becomes an empty list, so callers never receive null.
            return await GetAsync<List<Credential>>(
                $"{AuthBaseUrl}/api/BranchKatipCredential/branch/{branchId}") ?? new List<Credential>();
        }

        /// <summary>
        /// Tek bir credential getir
        /// GET /api/BranchKatipCredential/{credentialId}
        /// </summary>
        public async Task<Credential?> GetCredentialAsync(int credentialId)
        {
            return await GetAsync<Credential>(
                $"{AuthBaseUrl}/api/BranchKatipCredential/{credentialId}");
        }

        /// <summary>
        /// Yeni credential kaydet
        /// POST /api/BranchKatipCredential
        /// </summary>
        public async Task CreateCredentialAsync(CredentialRequest request)
        {
            await PostAsync($"{AuthBaseUrl}/api/BranchKatipCredential", request);
        }

        /// <summary>
        /// Credential güncelle
        /// PUT /api/BranchKatipCredential/{credentialId}
        /// </summary>
        public async Task UpdateCredentialAsync(int credentialId, CredentialRequest request)
        {
            await PutAsync($"{AuthBaseUrl}/api/BranchKatipCredential/{credentialId}", request);
        }

        /// <summary>
        /// Şubeye ait yedek kodları getir
        /// GET /api/BranchBackupCode/branch/{branchId}
        /// </summary>
        public async Task<List<BackupCode>> GetBranchBackupCodesAsync(int branchId)
        {
            return await GetAsync<List<BackupCode>>(
                $"{AuthBaseUrl}/api/BranchBackupCode/branch/{branchId}") ?? new List<BackupCode>();
        }

        /// <summary>
        /// Şubeye ait kullanılmamış yedek kodları getir
        /// GET /api/BranchBackupCode/branch/{branchId}/unused
        /// </summary>
        public async Task<List<BackupCode>> GetUnusedBackupCodesAsync(int branchId)
        {
            return await GetAsync<List<BackupCode>>(
                $"{AuthBaseUrl}/api/BranchBackupCode/branch/{branchId}/unused") ?? new List<BackupCode>();
        }

        /// <summary>
        /// Yedek kod oluştur
        /// POST /api/BranchBackupCode
        /// </summary>
        public async Task CreateBackupCodeAsync(BackupCodeRequest request)
        {
            await PostAsync($"{AuthBaseUrl}/api/BranchBackupCode", request);
        }

        /// <summary>
        /// Yedek kodu kullanılmış olarak işaretle
        /// PUT /api/BranchBackupCode/{codeId}
        /// </summary>
        public async Task MarkBackupCodeUsedAsync(int codeId)
        {
            // UsedAt is taken from this machine's clock in UTC.
            await PutAsync($"{AuthBaseUrl}/api/BranchBackupCode/{codeId}", 
                new BackupCodeUpdateRequest { IsUsed = true, UsedAt = DateTime.UtcNow });
        }

        /// <summary>
        /// Şube Katip API token'ını getir
        /// GET /api/BranchKatipToken/by-branch/{branchId}
        /// </summary>
        public async Task<KatipToken?> GetBranchKatipTokenAsync(int branchId)
        {
            // Only 404 becomes null, meaning the branch has no token yet; every other failure,
            // including the 401 mapped by GetAsync, propagates.
            try
            {
                return await GetAsync<KatipToken>(
                    $"{AuthBaseUrl}/api/BranchKatipToken/by-branch/{branchId}");
            }
            catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        /// <summary>
        /// Şube için Katip API token'ı oluştur
        /// POST /api/BranchKatipToken
        /// </summary>
        public async Task CreateKatipTokenAsync(KatipTokenCreateRequest request)
        {
            await PostAsync($"{AuthBaseUrl}/api/BranchKatipToken", request);
        }

        /// <summary>
        /// Katip API token'ı güncelle
        /// PUT /api/BranchKatipToken/{tokenId}
        /// </summary>
        public async Task UpdateKatipTokenAsync(int tokenId, KatipTokenUpdateRequest request)
        {
            await PutAsync($"{AuthBaseUrl}/api/BranchKatipToken/{tokenId}", request);
        }

        /// <summary>
        /// Şube Katip token'ını kaydet (varsa güncelle, yoksa oluştur)
        /// </summary>
        public async Task SaveOrUpdateKatipTokenAsync(int branchId, string token)
        {
            // Read-then-write upsert in two requests: an existing token is overwritten and
            // reactivated, otherwise a new one is created for the branch. A lookup failure other
            // than 404 throws, so a failed read never falls through to creating a second token.
            var existing = await GetBranchKatipTokenAsync(branchId);
            if (existing != null)
            {
                await UpdateKatipTokenAsync(existing.Id, new KatipTokenUpdateRequest 
                { 
                    KatipToken = token,
                    IsActive = true
                });
            }
            else
            {
                await CreateKatipTokenAsync(new KatipTokenCreateRequest
                {
                    BranchId = branchId,
                    KatipToken = token
                });
            }
        }

        // ========== Core Endpoints ==========

        /// <summary>
        /// Personel sözleşmelerini sisteme kaydet (SYNC)
        /// POST /api/PersonelSozlesmeleri/sync
        /// </summary>
        public async Task SyncPersonelSozlesmeleriAsync(SyncRequest request)
        {
            await PostAsync($"{CoreBaseUrl}/api/PersonelSozlesmeleri/sync", request);
        }

        /// <summary>
        /// Hizmet sözleşmelerini sisteme kaydet (SYNC)
        /// POST /api/HizmetSozlesmeleri/sync
        /// </summary>
        public async Task SyncHizmetSozlesmeleriAsync(SyncRequest request)
        {
            await PostAsync($"{CoreBaseUrl}/api/HizmetSozlesmeleri/sync", request);
        }

        /// <summary>
        /// Bekleyen/gönderilmemiş sözleşmeleri getir
        /// POST /api/HizmetSozlesmeleri/submit-with-calculation
        /// </summary>
        public async Task<object?> GetPendingContractsAsync(ContractSubmitRequest request)
        {
            // Deserializing into object yields a Newtonsoft JToken tree (JObject, JArray or
            // JValue), or null for an empty body.
            return await PostAsync<object>($"{CoreBaseUrl}/api/HizmetSozlesmeleri/submit-with-calculation", request);
        }

        /// <summary>
        /// Sözleşmeyi API'de güncelle
        /// POST /api/HizmetSozlesmeleri/hizmet-sozlesmesi-guncelle
        /// </summary>
        public async Task UpdateContractAsync(ContractUpdateRequest request)
        {
            await PostAsync($"{CoreBaseUrl}/api/HizmetSozlesmeleri/hizmet-sozlesmesi-guncelle", request);
        }

        /// <summary>
        /// Müşterileri CRM'e senkronize et
        /// POST /api/Customer/sync-from-hizmet-sozlesmeleri
        /// </summary>
        public async Task SyncCustomersAsync(int companyId, int branchId)
        {
            // Company and branch ids travel in the query string; the POST has no body.
            await PostAsync($"{CrmBaseUrl}/api/Customer/sync-from-hizmet-sozlesmeleri?companyId={companyId}&branchId={branchId}");
        }

        // ========== BranchSession Endpoints ==========

        /// <summary>
        /// Şubeye ait browser session'ı getir
        /// GET /api/BranchSession/branch/{branchId}
        /// </summary>
        public async Task<BranchSessionApiResponse?> GetBranchSessionAsync(int branchId)
        {
            // Every failure, including a network error or an expired session, is turned into null,
            // so null does not tell "no session" apart from "request failed".
            try
            {
                return await GetAsync<BranchSessionApiResponse>(
                    $"{AuthBaseUrl}/api/BranchSession/branch/{branchId}");
            }
            catch
            {
                // Session yoksa null döner
                return null;
            }
        }

        /// <summary>
        /// Şubeye ait session var mı kontrol et
        /// GET /api/BranchSession/branch/{branchId}/exists
        /// </summary>
        public async Task<BranchSessionExistsResponse?> CheckBranchSessionExistsAsync(int branchId)
        {
            // Same handling as GetBranchSessionAsync: null means either no answer or an error.
            try
            {
                return await GetAsync<BranchSessionExistsResponse>(
                    $"{AuthBaseUrl}/api/BranchSession/branch/{branchId}/exists");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Browser session'ı kaydet (varsa güncelle, yoksa oluştur)
        /// POST /api/BranchSession
        /// </summary>
        public async Task SaveBranchSessionAsync(BranchSessionCreateRequest request)
        {
            await PostAsync($"{AuthBaseUrl}/api/BranchSession", request);
        }

        /// <summary>
        /// Session'ı sil (logout)
        /// DELETE /api/BranchSession/branch/{branchId}
        /// </summary>
        public async Task DeleteBranchSessionAsync(int branchId)
        {
            try
            {
                // DELETE with the default headers; a non-success status throws
                // HttpRequestException.
                var response = await _httpClient.DeleteAsync($"{AuthBaseUrl}/api/BranchSession/branch/{branchId}");
                response.EnsureSuccessStatusCode();
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
