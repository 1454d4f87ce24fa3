/*
 * Talks to the POS backend over HTTP through synchronous public methods, each of which runs a
 * private async twin on the thread pool, blocks for its result and turns any exception into a
 * fallback value (null, false, RetryLater or a non-matching discount) instead of throwing. Every
 * request is built from the current base URL plus a fixed path and carries the POS token in an
 * X-Pos-Token header. JSON replies of sync, checkin and resolve-discount go through Unwrap, which
 * maps an error envelope to null. All calls share one HttpClient with a five-second timeout,
 * released by Dispose.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Telvovio.Front.Plugin.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telvovio.Front.Plugin.Backend
{
    /// <summary>
    /// Wire envelope of every JSON backend route: {"data": T} on success,
    /// {"error":{"code","message"}} on error (HTTP status still carries the
    /// class).
    /// </summary>
    internal sealed class ApiEnvelope<T>
    {
        /// <summary>
        /// Both may be null after deserialization: a body with neither key gives an envelope whose
        /// Data and Error are both null.
        /// </summary>
        [JsonProperty("data")] public T Data { get; set; }
        [JsonProperty("error")] public ApiEnvelopeError Error { get; set; }
    }

    internal sealed class ApiEnvelopeError
    {
        [JsonProperty("code")] public string Code { get; set; }
        [JsonProperty("message")] public string Message { get; set; }

        public override string ToString()
        {
            // Example: Code "bad_request" with an empty Message gives "bad_request"; both null
            // gives "unknown error"; a Message with a null Code gives ": " followed by the
            // message.
            return string.IsNullOrEmpty(Message) ? (Code ?? "unknown error") : $"{Code}: {Message}";
        }
    }

    /// <summary>
    /// Thin HTTP client for the Telvovio backend. Sync methods so the iikoFront
    /// automation engine can call into us from a background job without
    /// dragging Task plumbing around. One HttpClient per instance.
    /// </summary>
    public sealed class BackendClient : IDisposable, ILogShipTransport
    {
        /// <summary>
        /// Each path starts with a slash and is appended to the base URL, which is stored without a
        /// trailing slash; AgentCommandsPath ends in one because the command id and "/result"
        /// follow it.
        /// </summary>
        private const string ResolvePath = "/api/v1/integrations/pos/iiko/resolve-discount";
        private const string ChecksPath = "/api/v1/integrations/pos/iiko/checks";
        private const string ReservationSyncPath = "/api/v1/integrations/pos/iiko/reservations/sync";
        private const string LogsPath = "/api/v1/integrations/pos/iiko/logs";
        private const string AgentCheckinPath = "/api/v1/integrations/pos/iiko/agent/checkin";
        private const string AgentCommandsPath = "/api/v1/integrations/pos/iiko/agent/commands/";

        private readonly HttpClient _http;
        private readonly IPluginLog _log;
        /// <summary>
        /// Volatile so a Reconfigure on one thread is seen by requests started on others; the URL
        /// and token are written separately, not swapped as a pair.
        /// </summary>
        private volatile string _baseUrl;
        private volatile string _posToken;

        public BackendClient(string baseUrl, string posToken, IPluginLog log)
        {
            // Trailing slashes are cut so base plus path yields a single slash: "host/" becomes
            // "host" and the sync URL becomes "host/api/v1/...". A null URL or token becomes an
            // empty string.
            _baseUrl = (baseUrl ?? "").TrimEnd('/');
            _posToken = posToken ?? "";
            _log = log;
            // A request running past five seconds is cancelled, and the resulting exception is
            // caught by the public wrapper of that call.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        }

        public string BaseUrl => _baseUrl;

        /// <summary>
        /// Runtime-apply of the base URL and POS token. Both are read live per
        /// call, so no restart is needed — new requests simply use the new
        /// values. A blank value keeps the current one.
        /// </summary>
        public void Reconfigure(string baseUrl, string posToken)
        {
            // Unlike the constructor, this also trims surrounding whitespace; a null, empty or
            // blank argument leaves that field as it is.
            if (!string.IsNullOrWhiteSpace(baseUrl)) _baseUrl = baseUrl.Trim().TrimEnd('/');
            if (!string.IsNullOrWhiteSpace(posToken)) _posToken = posToken.Trim();
            // Only whether the token is set is logged, never its value.
            _log?.Info($"[backend] reconfigured: baseUrl={_baseUrl} posToken={(_posToken.Length > 0 ? "set" : "empty")}");
        }

        /// <summary>
        /// Resolve a Telvovio discount for a paying iikoFront order. On transport
        /// failure or non-2xx response, returns a non-matching envelope so the
        /// caller continues without applying a discount.
        /// </summary>
        public ResolveDiscountResponse ResolveDiscount(ResolveDiscountRequest request)
        {
            try
            {
                // Task.Run moves the async call onto the thread pool, so blocking on it here
                // cannot deadlock against a synchronization context held by the caller.
                return Task.Run(() => ResolveDiscountAsync(request)).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                _log?.Error("resolve-discount call failed", e);
                // A fresh non-matching response is returned instead of null, so callers can read
                // Matched without a null check.
                return new ResolveDiscountResponse { Matched = false };
            }
        }

        /// <summary>
        /// Fetch reservation terms changes since the revision cursor (GET
        /// /reservations/sync). Sync by design. Returns null + error on any
        /// failure.
        /// </summary>
        public ReservationSyncResponse SyncReservations(long since, int limit, out string error)
        {
            try
            {
                var body = Task.Run(() => SyncReservationsAsync(since, limit)).GetAwaiter().GetResult();
                // A null body covers both an empty reply and an error envelope on a 2xx status,
                // since Unwrap returns null for either.
                error = body == null ? "backend returned an empty body" : null;
                return body;
            }
            catch (Exception e)
            {
                // When an AggregateException arrives, its inner exception is used so the error
                // out-parameter carries the underlying message; otherwise e is used as is.
                Exception root = e is AggregateException ae && ae.InnerException != null ? ae.InnerException : e;
                _log?.Warn("[mirror] reservation sync failed: " + root.Message);
                error = root.Message;
                return null;
            }
        }

        private async Task<ReservationSyncResponse> SyncReservationsAsync(long since, int limit)
        {
            // Both numbers are formatted with the invariant culture so no locale-specific
            // characters reach the query; since 1200 and limit 500 give ?since=1200&limit=500.
            string url = _baseUrl + ReservationSyncPath
                + "?since=" + since.ToString(CultureInfo.InvariantCulture)
                + "&limit=" + limit.ToString(CultureInfo.InvariantCulture);
            using (var msg = new HttpRequestMessage(HttpMethod.Get, url))
            {
                msg.Headers.TryAddWithoutValidation("X-Pos-Token", _posToken);
                using (var resp = await _http.SendAsync(msg).ConfigureAwait(false))
                {
                    // The body is read before the status check so a failing reply's text can go
                    // into the exception message.
                    string respJson = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                    {
                        // Thrown rather than returned, so SyncReservations reports it through its
                        // error out-parameter.
                        throw new HttpRequestException($"HTTP {(int)resp.StatusCode}: {Truncate(respJson, 200)}");
                    }
                    return Unwrap<ReservationSyncResponse>(respJson);
                }
            }
        }

        /// <summary>
        /// POST one closed-check JSON upstream. Returns the outcome so the
        /// caller can retry later or move the file to dead-letter.
        /// </summary>
        public CheckPushOutcome PushCheck(string payloadJson)
        {
            try
            {
                return Task.Run(() => PushCheckAsync(payloadJson)).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                _log?.Warn("check push failed (will retry): " + e.Message);
                // Any exception, timeouts included, counts as transient.
                return CheckPushOutcome.RetryLater;
            }
        }

        private async Task<CheckPushOutcome> PushCheckAsync(string payloadJson)
        {
            using (var msg = new HttpRequestMessage(HttpMethod.Post, _baseUrl + ChecksPath))
            {
                msg.Headers.TryAddWithoutValidation("X-Pos-Token", _posToken);
                msg.Content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
                using (var resp = await _http.SendAsync(msg).ConfigureAwait(false))
                {
                    if (resp.IsSuccessStatusCode)
                    {
                        return CheckPushOutcome.Delivered;
                    }
                    string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    int code = (int)resp.StatusCode;
                    _log?.Warn($"check push HTTP {code}: {Truncate(body, 300)}");
                    // Only 400 marks the payload itself as bad; every other non-2xx status, such
                    // as 401, 404 or 503, is treated as retryable.
                    if (code == 400)
                    {
                        return CheckPushOutcome.PayloadInvalid;
                    }
                    return CheckPushOutcome.RetryLater;
                }
            }
        }

        /// <summary>
        /// POST /logs — ship a batch of log records. Returns null on any
        /// transport failure or non-2xx response.
        /// </summary>
        public LogShipResponse PushLogs(string payloadJson)
        {
            try
            {
                return Task
                    .Run(() => PushLogsAsync(payloadJson))
                    .GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                // Failures are swallowed without a log entry, as in Checkin.
                return null;
            }
        }

        /// <summary>
        /// POST /agent/checkin. Returns the checkin response (commands +
        /// config docs + directives) or null on transport failure or non-2xx.
        /// </summary>
        public AgentCheckinResponse Checkin(AgentCheckinRequest request)
        {
            try
            {
                return Task.Run(() => CheckinAsync(request)).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private async Task<AgentCheckinResponse> CheckinAsync(AgentCheckinRequest request)
        {
            string json = JsonConvert.SerializeObject(request);
            using (var msg = new HttpRequestMessage(HttpMethod.Post, _baseUrl + AgentCheckinPath))
            {
                msg.Headers.TryAddWithoutValidation("X-Pos-Token", _posToken);
                msg.Content = new StringContent(json, Encoding.UTF8, "application/json");
                using (var resp = await _http.SendAsync(msg).ConfigureAwait(false))
                {
                    // On a non-2xx status the body is not read and nothing is logged; the caller
                    // just sees null.
                    if (!resp.IsSuccessStatusCode)
                    {
                        return null;
                    }
                    string respJson = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return Unwrap<AgentCheckinResponse>(respJson);
                }
            }
        }

        /// <summary>
        /// POST /agent/commands/{id}/result. False on transport failure or
        /// non-2xx.
        /// </summary>
        public bool PostCommandResult(string commandId, AgentCommandResult result)
        {
            try
            {
                return Task.Run(() => PostCommandResultAsync(commandId, result)).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                _log?.Warn($"[agent] command result post failed: command={commandId} {e.Message}");
                return false;
            }
        }

        private async Task<bool> PostCommandResultAsync(string commandId, AgentCommandResult result)
        {
            string json = JsonConvert.SerializeObject(result);
            // The id is percent-escaped so characters such as '/' or '?' stay inside one path
            // segment; a null id makes EscapeDataString throw, which PostCommandResult turns into
            // false.
            string url = _baseUrl + AgentCommandsPath + Uri.EscapeDataString(commandId) + "/result";
            using (var msg = new HttpRequestMessage(HttpMethod.Post, url))
            {
                msg.Headers.TryAddWithoutValidation("X-Pos-Token", _posToken);
                msg.Content = new StringContent(json, Encoding.UTF8, "application/json");
                using (var resp = await _http.SendAsync(msg).ConfigureAwait(false))
                {
                    if (resp.IsSuccessStatusCode)
                    {
                        return true;
                    }
                    string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    _log?.Warn($"[agent] command result HTTP {(int)resp.StatusCode}: command={commandId} {Truncate(body, 200)}");
                    return false;
                }
            }
        }

        private async Task<LogShipResponse> PushLogsAsync(string payloadJson)
        {
            using (var msg = new HttpRequestMessage(HttpMethod.Post, _baseUrl + LogsPath))
            {
                msg.Headers.TryAddWithoutValidation("X-Pos-Token", _posToken);
                msg.Content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
                using (var resp = await _http.SendAsync(msg).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        return null;
                    }
                    string respJson = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Unlike the other JSON routes this does not go through Unwrap: it returns
                    // Data as is, without looking at the error field.
                    var env = JsonConvert.DeserializeObject<ApiEnvelope<LogShipResponse>>(respJson);
                    return env == null ? null : env.Data;
                }
            }
        }

        private async Task<ResolveDiscountResponse> ResolveDiscountAsync(ResolveDiscountRequest request)
        {
            string json = JsonConvert.SerializeObject(request);
            using (var msg = new HttpRequestMessage(HttpMethod.Post, _baseUrl + ResolvePath))
            {
                msg.Headers.TryAddWithoutValidation("X-Pos-Token", _posToken);
                msg.Content = new StringContent(json, Encoding.UTF8, "application/json");
                using (var resp = await _http.SendAsync(msg).ConfigureAwait(false))
                {
                    // Read before the status check so a non-2xx body can be logged, truncated to
                    // 300 characters.
                    string respJson = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                    {
                        _log?.Warn($"resolve-discount HTTP {(int)resp.StatusCode}: {Truncate(respJson, 300)}");
                        return new ResolveDiscountResponse { Matched = false };
                    }
                    ResolveDiscountResponse parsed = Unwrap<ResolveDiscountResponse>(respJson);
                    // A null from Unwrap, for an empty body or an error envelope, also becomes a
                    // non-matching response.
                    return parsed ?? new ResolveDiscountResponse { Matched = false };
                }
            }
        }

        /// <summary>
        /// Unwrap the {"data": ...} / {"error": ...} envelope shared by every
        /// JSON route. An error field in an otherwise-2xx body counts as
        /// failure, never as data.
        /// </summary>
        private T Unwrap<T>(string body) where T : class
        {
            // A body of "null" or an empty string deserializes to a null envelope, which the
            // null-conditionals turn into a null result; malformed JSON throws, and that exception
            // reaches the public wrapper's catch.
            var env = JsonConvert.DeserializeObject<ApiEnvelope<T>>(body);
            if (env?.Error != null)
            {
                _log?.Warn($"backend returned an error envelope: {env.Error}");
                return null;
            }
            return env?.Data;
        }

        private static string Truncate(string s, int max)
        {
            // The result is at most max + 1 characters: a 250-character body with max 200 keeps
            // its first 200 characters and gains "…". Null, empty or short strings come back
            // unchanged.
            if (!string.IsNullOrEmpty(s) && s.Length > max) return s.Substring(0, max) + "…";
            return s;
        }

        public void Dispose()
        {
            // After this every request method fails inside its wrapper and returns that method's
            // fallback value.
            _http?.Dispose();
        }
    }
}
