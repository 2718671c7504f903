/*
 * Reports incoming calls to a caller-ID backend over HTTP with JSON bodies, and offers staff,
 * customer, order and phone-link calls against the same API. The constructor builds one HttpClient
 * with a base address, a JSON Accept header and an optional bearer token, and every method sends
 * through it. HandleIncomingCallAsync first posts a call log, then looks up the number. It reports
 * results through the LookupCompleted, CidLookupParsed and BackendLog events rather than a return
 * value. The other methods return DTOs; some catch errors into failure objects and others let
 * exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Elvalio.CidClient
{
    /// <summary>
    /// Owns one HttpClient for its lifetime, so one instance should be reused across calls and
    /// disposed when done. The call-log id from the most recent incoming call is kept between
    /// calls.
    /// </summary>
    public class CidBackendClient : IDisposable
    {
        private readonly HttpClient _http;
        private readonly CidSettings _settings;
        /// <summary>
        /// Set only by HandleIncomingCallAsync from a successful log response. It is reset to null
        /// at the start of each logged call.
        /// </summary>
        private int? _lastCidLogId = null;

        public int? LastCidLogId => _lastCidLogId;

        public CidBackendClient(CidSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));

            if (string.IsNullOrWhiteSpace(_settings.ApiBaseUrl))
                throw new ArgumentException("API adresi boş olamaz.", nameof(settings));

            // BaseAddress trailing slash'siz gelirse HttpClient hata verebilir
            string baseText = _settings.ApiBaseUrl.Trim();
            if (!baseText.EndsWith("/"))
                baseText += "/";

            Uri baseUri;
            try
            {
                // A malformed address makes the Uri constructor throw UriFormatException. It is
                // rethrown as ArgumentException naming settings, with the original as the inner
                // exception.
                baseUri = new Uri(baseText, UriKind.Absolute);
            }
            catch (Exception ex)
            {
                throw new ArgumentException("API adresi geçerli bir URL değil.", nameof(settings), ex);
            }

            _http = new HttpClient
            {
                BaseAddress = baseUri
            };

            _http.DefaultRequestHeaders.Accept.Clear();
            _http.DefaultRequestHeaders.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json")
            );

            // TryAddWithoutValidation adds the header without format checks and does not throw if
            // the header is rejected.
            _http.DefaultRequestHeaders.TryAddWithoutValidation(
                "X-Requested-With",
                "XMLHttpRequest"
            );

            // ✅ KRİTİK: Token'ı DEFAULT header’a bas (session çerezi yerine)
            if (!string.IsNullOrWhiteSpace(_settings.DeviceToken))
            {
                // Set once on the default headers, so every request from this client carries the
                // token. When DeviceToken is blank, no Authorization header is sent at all.
                _http.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _settings.DeviceToken);
            }
        }

        /// <summary>
        /// Raised with a success flag and the raw lookup body, or the exception message when the
        /// request itself failed.
        /// </summary>
        public event Action<bool, string?>? LookupCompleted;

        /// <summary>
        /// Raised with the deserialized lookup, or null when the response was HTML, a non-success
        /// status, unparsable or the request threw.
        /// </summary>
        public event Action<CidLookupResponse?>? CidLookupParsed;

        /// <summary>
        /// Carries diagnostic text lines. Because awaits use ConfigureAwait(false), handlers for
        /// these events may run off the caller's synchronization context.
        /// </summary>
        public event Action<string>? BackendLog;

        // ======================
        // CID LOG + LOOKUP
        // ======================
        public async Task HandleIncomingCallAsync(string rawPhone, string normalizedPhone, string? argusNote = null)
        {
            // Eğer hem raw hem normalized boşsa hiç işlem yapma
            if (string.IsNullOrWhiteSpace(rawPhone) &&
                string.IsNullOrWhiteSpace(normalizedPhone))
                return;

            // normalizedPhone varsa onu, yoksa rawPhone
            string phoneCandidate = string.IsNullOrWhiteSpace(normalizedPhone)
                ? (rawPhone ?? string.Empty)
                : normalizedPhone;

            // Bu noktada PBX veya lokal normalizeden geçmiş "phoneCandidate" alınıyor.
            // Yine de sadece rakamları tut (boşluk, +90, - vs. hepsini at)
            string phoneFinal = new string(phoneCandidate.Where(char.IsDigit).ToArray());

            // Only digits are kept, so "+90 (532) 111-22-33" becomes "905321112233", which has 12
            // digits and is sent. "12-34" becomes "1234", which has 4 digits, is only logged, and
            // then neither request is made and no lookup event is raised.
            if (phoneFinal.Length < 6)
            {
                BackendLog?.Invoke("[CALL] Geçersiz numara (" + phoneCandidate + ") -> '" + phoneFinal + "', backend'e gönderilmiyor.");
                return;
            }

            // From here the digits-only form is used for both the log body and the lookup query.
            phoneCandidate = phoneFinal;

            // Cleared before the post, so a failed, unreachable or unparsable log leaves null and
            // never the previous call's id.
            _lastCidLogId = null;

            // ===== 1) CID_LOG'a logla =====
            try
            {
                // call_started_at uses the "o" round-trip format in UTC. A null note is still
                // serialized as a JSON null under Json.NET defaults.
                var bodyObj = new Dictionary<string, object?>
                {
                    ["phone"] = phoneCandidate,
                    ["direction"] = "inbound",
                    ["status"] = "ringing",
                    ["call_started_at"] = DateTime.UtcNow.ToString("o"),
                    ["note"] = argusNote
                };

                var jsonBody = JsonConvert.SerializeObject(bodyObj);
                var content = new StringContent(
                    jsonBody,
                    System.Text.Encoding.UTF8,
                    "application/json");

                // Any failure in this block is only logged; the lookup below runs whether or not
                // the log succeeded.
                var response = await _http.PostAsync("/api/cid/log", content)
                                          .ConfigureAwait(false);

                var respText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                BackendLog?.Invoke($"LOG /api/cid/log -> {(int)response.StatusCode} => {respText}");

                // The id is read only when the status is successful and the body is non-blank.
                // Otherwise LastCidLogId stays null for this call.
                if (response.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(respText))
                {
                    try
                    {
                        var logResp = JsonConvert.DeserializeObject<CidLogCreatedResponse>(respText);
                        if (logResp != null)
                        {
                            _lastCidLogId = logResp.Id;
                            BackendLog?.Invoke("[LOG] cid_log_id = " + _lastCidLogId.Value);
                        }
                    }
                    catch (Exception ex)
                    {
                        BackendLog?.Invoke("LOG yanıtı parse edilemedi: " + ex.Message);
                    }
                }
                else
                {
                    BackendLog?.Invoke("[LOG] HTTP başarısız, cid_log_id atanamadı.");
                }
            }
            catch (Exception ex)
            {
                BackendLog?.Invoke("LOG hata: " + ex.Message);
            }

            // ===== 2) LOOKUP yap =====
            try
            {
                // The number is already digits-only, so escaping leaves it unchanged; it still
                // guards the query string if that filtering changes.
                string lookupUrl = "/api/cid/lookup?phone=" + Uri.EscapeDataString(phoneCandidate);
                var response = await _http.GetAsync(lookupUrl).ConfigureAwait(false);

                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                BackendLog?.Invoke($"LOOKUP /api/cid/lookup -> {(int)response.StatusCode}");

                // Leading whitespace is trimmed so an HTML page that starts with a newline is
                // still detected.
                var trimmed = (json ?? string.Empty).TrimStart();

                // HTML geliyorsa (login sayfası, 404 sayfası vs.)
                if (trimmed.StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase)
                    || trimmed.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
                {
                    // An HTML body means the endpoint did not answer with JSON. Both events are
                    // raised as failures and no parse is attempted.
                    BackendLog?.Invoke("[LOOKUP] Uyarı: JSON yerine HTML döndü (muhtemelen login / yanlış token).");
                    RaiseLookupCompleted(false, null);
                    CidLookupParsed?.Invoke(null);
                    return;
                }

                // DEBUG için ilk 300 karakter (JSON mı HTML mi anlamak için)
                string preview = trimmed.Length > 300 ? trimmed.Substring(0, 300) : trimmed;
                // Only the first 300 characters are logged, to keep the log line short for large
                // bodies.
                BackendLog?.Invoke("[LOOKUP BODY PREVIEW] " + preview);

                // JSON'a benziyorsa event'e gönder
                RaiseLookupCompleted(response.IsSuccessStatusCode, json);

                // LookupCompleted has already received the raw body for both success and failure
                // statuses. A failure status only adds a null CidLookupParsed.
                if (!response.IsSuccessStatusCode)
                {
                    CidLookupParsed?.Invoke(null);
                    return;
                }

                CidLookupResponse? parsed = null;
                try
                {
                    // Json.NET returns null for an empty body and throws for malformed JSON. Both
                    // cases leave parsed null, which subscribers receive.
                    parsed = JsonConvert.DeserializeObject<CidLookupResponse>(json ?? string.Empty);
                }
                catch (Exception ex)
                {
                    BackendLog?.Invoke("Lookup JSON parse hatası: " + ex.Message);
                }

                CidLookupParsed?.Invoke(parsed);
            }
            catch (Exception ex)
            {
                // Catches network errors, timeouts and failures while reading the body.
                // Subscribers then get the exception message in place of JSON and a null parse.
                BackendLog?.Invoke("LOOKUP hata: " + ex.Message);
                RaiseLookupCompleted(false, ex.Message);
                CidLookupParsed?.Invoke(null);
            }
        }

        // ======================
        // PERSONEL LİSTE
        // ======================
        public async Task<List<CidDealerPersonelDto>> GetPersonelsAsync()
        {
            // Has no try block, so network or JSON exceptions propagate to the caller.
            var path = "/api/cid/personels";
            BackendLog?.Invoke("[Personels] GET " + path);

            var response = await _http.GetAsync(path).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            BackendLog?.Invoke($"[Personels] HTTP {(int)response.StatusCode}");

            // A failure status returns an empty list, so callers see the same result as a backend
            // with no staff.
            if (!response.IsSuccessStatusCode)
            {
                BackendLog?.Invoke("[Personels] İstek başarısız: " + response.StatusCode);
                return new List<CidDealerPersonelDto>();
            }

            var parsed = JsonConvert.DeserializeObject<CidPersonelListResponse>(json);
            // A JSON null body or a missing Dealers list also yields an empty list instead of
            // null.
            return parsed?.Dealers ?? new List<CidDealerPersonelDto>();
        }

        // ======================
        // MÜŞTERİ ARAMA
        // ======================
        public async Task<List<MainWindow.CidSearchCustomerResultDto>> SearchCustomerAsync(
            MainWindow.CidSearchCustomerQuery query)
        {
            // The anonymous type's lowercase property names become the JSON keys unchanged. Null
            // query fields are sent as JSON nulls.
            var jsonBody = JsonConvert.SerializeObject(new
            {
                name = query.Name,
                phone = query.Phone,
                mahalle = query.Mahalle,
                street = query.Street,
                building = query.Building
            });

            var content = new StringContent(
                jsonBody,
                System.Text.Encoding.UTF8,
                "application/json");

            var path = "/api/cid/search-customer";
            BackendLog?.Invoke("[SearchCustomer] POST " + path);

            var response = await _http.PostAsync(path, content).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            BackendLog?.Invoke($"[SearchCustomer] HTTP {(int)response.StatusCode} => {json}");

            // Failure statuses and empty results both return an empty list; only the BackendLog
            // line tells them apart.
            if (!response.IsSuccessStatusCode)
            {
                return new List<MainWindow.CidSearchCustomerResultDto>();
            }

            var parsed = JsonConvert.DeserializeObject<SearchCustomerResponse>(json);

            if (parsed?.Results == null || parsed.Results.Count == 0)
            {
                return new List<MainWindow.CidSearchCustomerResultDto>();
            }

            // Each result becomes one DTO. Phones holds the single returned phone, or is empty
            // when it is blank. LastOrderAt is null because the search response carries no order
            // date.
            return parsed.Results
                .Select(r => new MainWindow.CidSearchCustomerResultDto
                {
                    Id = r.Id,
                    FullName = r.FullName ?? "",
                    AddressSummary = r.AddressLine ?? "",
                    Phones = !string.IsNullOrWhiteSpace(r.Phone)
                        ? new List<string> { r.Phone! }
                        : new List<string>(),
                    LastOrderAt = null
                })
                .ToList();
        }

        // ======================
        // SON SİPARİŞLER - MÜŞTERİ BAZLI
        // ======================
        public async Task<CidCustomerOrdersResponse> GetCustomerOrdersAsync(int customerId)
        {
            // customerId is an int, so it is interpolated into the query string without escaping.
            var path = $"/api/cid/customer-orders?customer_id={customerId}";
            BackendLog?.Invoke("[CustomerOrders] GET " + path);

            HttpResponseMessage response;

            // Only the send is guarded: a network failure becomes an Ok=false response carrying
            // the exception message instead of a thrown exception.
            try
            {
                response = await _http.GetAsync(path).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                BackendLog?.Invoke("[CustomerOrders] HTTP hata: " + ex.Message);
                return new CidCustomerOrdersResponse
                {
                    Ok = false,
                    Message = ex.Message
                };
            }

            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            BackendLog?.Invoke($"[CustomerOrders] HTTP {(int)response.StatusCode} => {json}");

            CidCustomerOrdersResponse? parsed;
            try
            {
                // A null result, for example from an empty body, is replaced with a failure
                // object, so callers never receive null.
                parsed = JsonConvert.DeserializeObject<CidCustomerOrdersResponse>(json);
                if (parsed == null)
                {
                    parsed = new CidCustomerOrdersResponse
                    {
                        Ok = false,
                        Message = "Sunucu boş yanıt döndürdü."
                    };
                }
            }
            catch (Exception ex)
            {
                BackendLog?.Invoke("[CustomerOrders] JSON parse hata: " + ex.Message);
                return new CidCustomerOrdersResponse
                {
                    Ok = false,
                    Message = "JSON parse hatası: " + ex.Message
                };
            }

            // On an error status the parsed body is kept, so a server message survives, but Ok is
            // forced false. With no message, a 404 yields "HTTP 404".
            if (!response.IsSuccessStatusCode)
            {
                parsed.Ok = false;
                if (string.IsNullOrWhiteSpace(parsed.Message))
                {
                    parsed.Message = $"HTTP {(int)response.StatusCode}";
                }
            }

            return parsed;
        }

        /// <summary>
        /// Single place that raises LookupCompleted, used by every lookup outcome.
        /// </summary>
        private void RaiseLookupCompleted(bool isSuccess, string? rawJson)
        {
            LookupCompleted?.Invoke(isSuccess, rawJson);
        }

        /// <summary>
        /// Disposes the shared HttpClient; any request made after this throws
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            _http.Dispose();
        }

        public async Task<bool> LinkPhoneAsync(int customerId, string phone, bool makePrimary)
        {
            // Returns true only when the status is successful and the body parses with ok set to
            // true. Transport and JSON errors propagate.
            var path = "/api/cid/link-phone";

            // label is always sent as an explicit JSON null.
            var payload = new
            {
                customerId = customerId,
                phone = phone,
                label = (string?)null,
                makePrimary = makePrimary
            };

            var jsonBody = JsonConvert.SerializeObject(payload);
            var content = new StringContent(
                jsonBody,
                System.Text.Encoding.UTF8,
                "application/json");

            BackendLog?.Invoke("[LinkPhone] POST " + path);

            var response = await _http.PostAsync(path, content).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            BackendLog?.Invoke($"[LinkPhone] HTTP {(int)response.StatusCode} => {json}");

            if (!response.IsSuccessStatusCode)
                return false;

            var parsed = JsonConvert.DeserializeObject<CidLinkPhoneResponse>(json);
            // A null parse or a missing ok both compare as not true and give false.
            return parsed?.Ok == true;
        }

        /// <summary>
        /// Carries no JsonProperty attributes, so Json.NET would serialize it with PascalCase keys.
        /// </summary>
        public class CidLinkPhoneRequest
        {
            public int CustomerId { get; set; }
            public string Phone { get; set; } = string.Empty;
            public bool MakePrimary { get; set; }
        }

        /// <summary>
        /// Maps the backend's lowercase ok and message keys for LinkPhoneAsync.
        /// </summary>
        public class CidLinkPhoneResponse
        {
            [JsonProperty("ok")]
            public bool Ok { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; } = string.Empty;
        }

        /// <summary>
        /// Wire shape of the search-customer response; SearchCustomerAsync reads its Results list.
        /// </summary>
        private class SearchCustomerResponse
        {
            [JsonProperty("ok")]
            public bool Ok { get; set; }

            [JsonProperty("count")]
            public int Count { get; set; }

            [JsonProperty("results")]
            public List<SearchCustomerItem>? Results { get; set; }
        }

        /// <summary>
        /// One search hit using the backend's snake_case keys. Every field except Id may be null
        /// and is defaulted during mapping.
        /// </summary>
        private class SearchCustomerItem
        {
            [JsonProperty("id")]
            public int Id { get; set; }

            [JsonProperty("full_name")]
            public string? FullName { get; set; }

            [JsonProperty("address_line")]
            public string? AddressLine { get; set; }

            [JsonProperty("phone")]
            public string? Phone { get; set; }
        }

        /// <summary>
        /// Validates settings before any request and reports problems as Ok=false responses. A
        /// blank DeviceToken therefore stops the order from being sent.
        /// </summary>
        public async Task<CidQuickOrderResponse> SendQuickOrderAsync(CidQuickOrderRequest payload)
        {
            // Basit guard’lar
            if (_http.BaseAddress == null)
            {
                BackendLog?.Invoke("[QuickOrder] ApiBaseUrl ayarlı değil.");
                return new CidQuickOrderResponse { Ok = false, Message = "ApiBaseUrl ayarlı değil." };
            }

            if (string.IsNullOrWhiteSpace(_settings.DeviceToken))
            {
                BackendLog?.Invoke("[QuickOrder] DeviceToken ayarlı değil.");
                return new CidQuickOrderResponse { Ok = false, Message = "DeviceToken ayarlı değil." };
            }

            var path = "/api/cid/quick-order";

            var jsonBody = JsonConvert.SerializeObject(payload);
            var content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json");

            // The request message is disposed when the method returns. The bearer token is
            // attached per request only if the client has no default Authorization header.
            using var req = new HttpRequestMessage(HttpMethod.Post, path);
            req.Content = content;

            // DefaultRequestHeaders.Authorization yoksa token'ı istek bazında ekle.
            if (_http.DefaultRequestHeaders.Authorization == null)
            {
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _settings.DeviceToken);
            }

            BackendLog?.Invoke("[QuickOrder] POST " + path);

            var resp = await _http.SendAsync(req).ConfigureAwait(false);
            var respText = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

            BackendLog?.Invoke($"[QuickOrder] HTTP {(int)resp.StatusCode} => {respText}");

            // Token/ yanlış endpoint durumlarında login sayfası gelirse JSON deserialize patlar.
            if (!resp.IsSuccessStatusCode)
            {
                // The raw body goes into Message without parsing, since an error response may be
                // HTML rather than JSON.
                return new CidQuickOrderResponse
                {
                    Ok = false,
                    Message = $"HTTP {(int)resp.StatusCode}: {respText}"
                };
            }

            // Malformed JSON in a success response throws to the caller. A null result becomes a
            // failure object instead.
            var parsed = JsonConvert.DeserializeObject<CidQuickOrderResponse>(respText);
            if (parsed == null)
            {
                return new CidQuickOrderResponse
                {
                    Ok = false,
                    Message = "Sunucu yanıtı çözümlenemedi."
                };
            }

            return parsed;
        }
    }
}
