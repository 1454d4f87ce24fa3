/*
 * Runs a small HTTP/1.1 server written directly on a TcpListener, bound to loopback, and maps each
 * method and path pair to a call on a CjmDriver, the check-push service, the reservation store and
 * sync service, or the backend client. Start binds the socket and starts one background thread
 * running AcceptLoop, which serves one connection at a time. For each connection, TryReadRequest
 * parses the request, Handle applies the token or Origin gate, Dispatch routes it, and WriteJson
 * sends a camelCase JSON reply before the connection is closed. InvalidOperationException from a
 * handler becomes 400, any other exception becomes 500, and an unknown route becomes 404. Dispose
 * clears _running, stops the listener and waits briefly for the thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Telvovio.Front.Plugin.Backend;
using Telvovio.Front.Plugin.Checks;
using Telvovio.Front.Plugin.Config;
using Telvovio.Front.Plugin.Discounts;
using Telvovio.Front.Plugin.Logging;
using Telvovio.Front.Plugin.Reservations;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Telvovio.Front.Plugin.Automation
{
    /// <summary>
    /// Automation control server: the side that drives the checkout on request
    /// (orders, reserves, discounts, bill/pay), plus check push and reservation mirror controls.
    ///
    /// SAFETY:
    ///  * loopback-only HTTP listener;
    ///  * nothing runs on its own — only on explicit HTTP requests;
    ///  * without a token, requests from a browser page (they carry an Origin header) are refused;
    ///  * the listen prefix's host must be loopback or is forced to 127.0.0.1.
    /// Endpoints/semantics are documented next to <see cref="CjmDriver"/>.
    /// </summary>
    internal sealed class AutomationServer : IDisposable
    {
        private readonly PluginConfig _cfg;
        private readonly CjmDriver _driver;
        private readonly IPluginLog _log;
        /// <summary>
        /// These collaborators are optional and may be null; the routes that need a missing one
        /// return an error object with status 200 rather than failing.
        /// </summary>
        private readonly CheckPushService _checkPush;
        private readonly ReservationStore _mirror;
        private readonly ReservationSyncService _mirrorSync;
        private readonly BackendClient _backend;
        /// <summary>
        /// WriteJson uses these settings for every response, so property names go out in camelCase,
        /// null members are written rather than dropped, and dates use ISO format.
        /// </summary>
        private readonly JsonSerializerSettings _json;
        private TcpListener _listener;
        private Thread _thread;
        /// <summary>
        /// Written by Start and Dispose on the caller's thread and read by the accept thread, hence
        /// volatile.
        /// </summary>
        private volatile bool _running;

        public AutomationServer(PluginConfig cfg, DiscountService service, IPluginLog log, CheckPushService checkPush = null, ReservationStore mirror = null, ReservationSyncService mirrorSync = null, BackendClient backend = null)
        {
            _cfg = cfg;
            _log = log;
            _checkPush = checkPush;
            _mirror = mirror;
            _mirrorSync = mirrorSync;
            _backend = backend;
            // The driver is created here from the same config and log, together with the discount
            // service it drives.
            _driver = new CjmDriver(cfg, service, log);
            _json = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                NullValueHandling = NullValueHandling.Include,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
            };
        }

        public void Start()
        {
            // Forcibly loopback: the POS must never be exposed from an installed plugin.
            Uri pref = new Uri(_cfg.AutomationListenPrefix);
            IPAddress addr;
            if (!IPAddress.TryParse(pref.Host, out addr))
            {
                addr = IPAddress.Loopback;
            }
            if (!IPAddress.IsLoopback(addr))
            {
                _log.Warn($"[automation] configured host {pref.Host} is not loopback — forcing 127.0.0.1 (never expose the POS)");
                addr = IPAddress.Loopback;
            }

            _listener = new TcpListener(addr, pref.Port);
            _listener.Start();
            // The flag must be set before the thread starts, or AcceptLoop would see false and
            // exit at once.
            _running = true;
            _thread = new Thread(AcceptLoop) { IsBackground = true, Name = "Telvovio-Automation" };
            _thread.Start();
            // Only whether a token is set is logged, never its value.
            _log.Info($"[automation] control server listening on http://{addr}:{pref.Port}/ (loopback only, token={(_cfg.AutomationToken.Length > 0 ? "set" : "none")})");
        }

        private void AcceptLoop()
        {
            // Requests are served one after another on this single thread, so a slow client delays
            // the others until its read timeouts expire.
            while (_running)
            {
                TcpClient client = null;
                // When Dispose stops the listener, AcceptTcpClient throws; with _running already
                // false the loop ends, otherwise the error is treated as transient and the loop
                // keeps accepting.
                try { client = _listener.AcceptTcpClient(); }
                catch (Exception) { if (!_running) break; continue; }
                try { Handle(client); }
                catch (Exception ex) { _log.Warn("[automation] request failed: " + ex.Message); }
                finally { try { client?.Close(); } catch (Exception) { } }
            }
        }

        /// <summary>
        /// Holds the parsed request; the header and query keys ignore case, so lookups like
        /// "Content-Length" or "x-automation-token" match any casing a client sends.
        /// </summary>
        private sealed class Req
        {
            public string Method;
            public string Path;
            public string Body;
            public readonly Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        private void Handle(TcpClient client)
        {
            using (var stream = client.GetStream())
            {
                // These timeouts limit how long one stalled client can hold the single accept
                // thread; a timed-out read becomes a 400 reply from TryReadRequest.
                stream.ReadTimeout = 30000;
                stream.WriteTimeout = 30000;

                Req req;
                string err;
                if (!TryReadRequest(stream, out req, out err))
                {
                    WriteJson(stream, 400, "Bad Request", new { error = err ?? "could not read request" });
                    return;
                }

                // In token mode the header must match exactly, with ordinal case-sensitive
                // comparison; a missing header leaves got null, which never equals the non-empty
                // token.
                if (_cfg.AutomationToken.Length > 0)
                {
                    string got;
                    req.Headers.TryGetValue("x-automation-token", out got);
                    if (!string.Equals(got, _cfg.AutomationToken, StringComparison.Ordinal))
                    {
                        WriteJson(stream, 401, "Unauthorized", new { error = "missing/invalid X-Automation-Token" });
                        return;
                    }
                }
                else if (req.Headers.ContainsKey("origin"))
                {
                    // Without a token, any Origin header refuses the request whatever its value,
                    // while requests with no Origin header pass through.
                    WriteJson(stream, 403, "Forbidden", new { error = "requests from a browser page (Origin header) are refused without automation.token" });
                    return;
                }

                try
                {
                    object result = Dispatch(req);
                    // The sentinel is compared by reference, so a handler that returns null is
                    // still sent as a 200 with the body "null".
                    if (result == NotFound) WriteJson(stream, 404, "Not Found", new { error = "no route for " + req.Method + " " + req.Path });
                    else WriteJson(stream, 200, "OK", result);
                }
                catch (InvalidOperationException badReq)
                {
                    // Every InvalidOperationException is treated as the caller's fault, whether it
                    // comes from Body's JSON check, the validation in PutReservations or
                    // ReconfigureBackend, or a driver or service; derived types such as
                    // ObjectDisposedException land here too.
                    _log.Warn("[automation] " + req.Method + " " + req.Path + " -> 400: " + badReq.Message);
                    WriteJson(stream, 400, "Bad Request", new { error = badReq.Message, type = badReq.GetType().Name });
                }
                catch (Exception ex)
                {
                    // The exception message and type name are returned to the client in the 500
                    // body as well as logged.
                    _log.Error("[automation] " + req.Method + " " + req.Path + " failed", ex);
                    WriteJson(stream, 500, "Internal Server Error", new { error = ex.Message, type = ex.GetType().Name });
                }
            }
        }

        // Sentinel = route not found (distinct from a result that legitimately returns null).
        private static readonly object NotFound = new object();

        private object Dispatch(Req req)
        {
            // The method is already upper-cased, but the path is matched exactly as sent, without
            // its query string, so "/Health" or "/health/" gives 404.
            string key = req.Method + " " + req.Path;
            switch (key)
            {
                case "GET /health":
                    return _driver.Health();
                case "GET /catalog":
                    return _driver.Catalog();
                case "GET /orders":
                    return _driver.ListOrders();
                case "GET /reserves":
                    return _driver.ListReserves();
                case "GET /order/state":
                    // If orderId is absent the driver receives null.
                    return _driver.OrderState(Query(req, "orderId"));
                case "POST /reserve":
                    return _driver.CreateReserve(Body<ReserveRequest>(req));
                case "POST /order/open":
                    return _driver.OpenOrder(Body<OpenOrderRequest>(req));
                case "POST /order/walkin":
                    return _driver.CreateWalkinOrder(Body<WalkinOrderRequest>(req));
                case "POST /order/items":
                    return _driver.AddItems(Body<AddItemsRequest>(req));
                case "POST /order/external-number":
                    return _driver.SetExternalNumber(Body<ExternalNumberRequest>(req));
                case "POST /order/apply-discount":
                    return _driver.ApplyDiscount(Body<ApplyDiscountRequest>(req));
                case "POST /order/bill":
                    return _driver.BillOrder(Body<BillRequest>(req));
                case "POST /order/pay":
                    return _driver.PayOrder(Body<PayRequest>(req));
                case "POST /cleanup":
                    return _driver.Cleanup(Body<CleanupRequest>(req));
                case "POST /cjm/run":
                    return _driver.RunCjm(Body<RunCjmRequest>(req));
                // --- check push ----------------------------------------------------------
                case "GET /checks/status":
                    // When the service is absent, the error object is returned as a normal result
                    // with status 200.
                    return _checkPush == null ? CheckPushDisabled() : _checkPush.Status();
                case "POST /checks/sweep":
                    return _checkPush == null ? CheckPushDisabled() : _checkPush.Sweep();
                case "POST /checks/flush":
                    return _checkPush == null ? CheckPushDisabled() : _checkPush.Flush();
                // --- reservation mirror --------------------------------------------------
                case "GET /reservations":
                    return _mirror == null ? MirrorDisabled() : _mirror.All();
                case "GET /reservations/status":
                    return MirrorStatus();
                case "POST /reservations/sync":
                    return _mirrorSync == null ? MirrorDisabled() : _mirrorSync.SyncNow();
                case "POST /reservations/put":
                    return PutReservations(Body<PutReservationsRequest>(req));
                case "POST /reservations/clear":
                    return ClearReservations();
                case "POST /config/backend":
                    return ReconfigureBackend(Body<BackendConfigRequest>(req));
                default:
                    return NotFound;
            }
        }

        /// <summary>
        /// An empty or whitespace body, or a literal "null" body, yields a default-constructed
        /// request object; malformed JSON is rethrown as InvalidOperationException so Handle
        /// answers 400.
        /// </summary>
        private T Body<T>(Req req) where T : new()
        {
            if (string.IsNullOrWhiteSpace(req.Body))
            {
                return new T();
            }
            T obj;
            try { obj = JsonConvert.DeserializeObject<T>(req.Body); }
            catch (JsonException ex) { throw new InvalidOperationException("bad JSON body: " + ex.Message, ex); }
            return obj ?? new T();
        }

        private static object CheckPushDisabled()
        {
            return new { error = "check push is not running (checkPush.enabled + backendBaseUrl + posToken required)" };
        }

        private static object MirrorDisabled()
        {
            return new { error = "the reservation mirror is not active (resolverMode=mirror required; sync also needs backendBaseUrl + posToken)" };
        }

        private object MirrorStatus()
        {
            if (_mirror == null)
            {
                return MirrorDisabled();
            }
            // Without a sync service, a status of the same general shape is built from the store
            // alone, with no last sync time and no sweep running.
            return _mirrorSync != null
                ? (object)_mirrorSync.Status()
                : new { ok = true, store = _mirror.Status(), lastSyncAt = (DateTimeOffset?)null, sweepRunning = false };
        }

        /// <summary>Test/dev seeding: body may carry one "reservation" or an array
        /// "reservations"; optional "revision" (default 0) and "replaceAll" (default
        /// false).</summary>
        private object PutReservations(PutReservationsRequest req)
        {
            if (_mirror == null)
            {
                return MirrorDisabled();
            }
            var list = new List<ReservationTerms>();
            // The single and array forms combine; for example
            // {"reservation":A,"reservations":[B,null]} applies A and B, giving applied = 2.
            if (req.Reservation != null) list.Add(req.Reservation);
            if (req.Reservations != null) list.AddRange(req.Reservations.Where(r => r != null));
            if (list.Count == 0)
            {
                throw new InvalidOperationException("body must carry 'reservation' or a non-empty 'reservations' array");
            }
            // An omitted revision becomes 0 and an omitted replaceAll becomes false.
            _mirror.ApplyBatch(list, req.Revision.GetValueOrDefault(), req.ReplaceAll.GetValueOrDefault());
            _log.Info($"[mirror] seeded {list.Count} reservation(s) through the automation API");
            return new { applied = list.Count, store = _mirror.Status() };
        }

        private object ClearReservations()
        {
            if (_mirror == null)
            {
                return MirrorDisabled();
            }
            _mirror.Clear();
            return new { ok = true, store = _mirror.Status() };
        }

        /// <summary>Manual/test re-key of the already-loaded backend client: body {baseUrl?,posToken?}
        /// with at least one non-empty field. Clears the mirror unless clearMirror is false.</summary>
        private object ReconfigureBackend(BackendConfigRequest req)
        {
            if (_backend == null)
            {
                return new { error = "no backend client (set backendBaseUrl + posToken in the deployed config first)" };
            }
            // Whitespace-only fields count as absent, so {"baseUrl":" "} is rejected with 400.
            if (string.IsNullOrWhiteSpace(req.BaseUrl) && string.IsNullOrWhiteSpace(req.PosToken))
            {
                throw new InvalidOperationException("body must carry 'baseUrl' and/or 'posToken'");
            }
            _backend.Reconfigure(req.BaseUrl, req.PosToken);
            // An omitted clearMirror defaults to true, so the mirror is emptied unless the caller
            // sends false.
            if (_mirror != null && req.ClearMirror.GetValueOrDefault(true))
            {
                _mirror.Clear();
            }

            // The base URL is read back from the client after reconfiguring it; the token is not
            // echoed.
            return new { ok = true, baseUrl = _backend.BaseUrl, store = MirrorStatus() };
        }

        private static string Query(Req req, string key)
        {
            string v;
            // Returns null when the key is absent; a parameter written as "?orderId" with no '='
            // gives an empty string.
            return req.Query.TryGetValue(key, out v) ? v : null;
        }

        // ---- minimal HTTP/1.1 parsing ----------------------------------------------------

        private static bool TryReadRequest(NetworkStream stream, out Req req, out string error)
        {
            req = null;
            error = null;
            // Bytes accumulate here until the blank line that ends the headers is found; any body
            // bytes read in the same chunks stay after it.
            var buf = new List<byte>(4096);
            var tmp = new byte[4096];
            int headerEnd = -1;
            while (headerEnd < 0)
            {
                int n;
                try { n = stream.Read(tmp, 0, tmp.Length); }
                catch (Exception ex) { error = "read timeout/error: " + ex.Message; return false; }
                // A read of zero bytes means the peer closed the connection; the loop stops and
                // the missing terminator is reported below.
                if (n <= 0) break;
                for (int i = 0; i < n; i++) buf.Add(tmp[i]);
                headerEnd = FindHeaderEnd(buf);
                // The size is checked only after each read, so the buffer can pass 256 KiB by up
                // to one 4096-byte chunk before the request is rejected.
                if (buf.Count > 256 * 1024) { error = "request headers too large"; return false; }
            }
            if (headerEnd < 0) { error = "incomplete request (no header terminator)"; return false; }

            // headerEnd points at the first "\r\n\r\n", so the terminator is excluded; ASCII
            // decoding turns any non-ASCII header byte into '?'.
            string head = Encoding.ASCII.GetString(buf.ToArray(), 0, headerEnd);
            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length == 0) { error = "empty request line"; return false; }
            // The request line is split on single spaces; "GET /health HTTP/1.1" gives three
            // parts, of which only the method and target are used.
            string[] parts = lines[0].Split(' ');
            if (parts.Length < 2) { error = "malformed request line"; return false; }

            req = new Req { Method = parts[0].ToUpperInvariant() };
            string target = parts[1];
            int q = target.IndexOf('?');
            if (q >= 0)
            {
                req.Path = target.Substring(0, q);
                string[] pairs = target.Substring(q + 1).Split('&');
                foreach (string p in pairs)
                {
                    if (p.Length == 0) continue;
                    string[] kv = p.Split(new[] { '=' }, 2);
                    // A repeated key keeps its last value, and Uri.UnescapeDataString decodes %XX
                    // sequences but leaves '+' as a literal plus.
                    req.Query[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
                }
            }
            else
            {
                req.Path = target;
            }

            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                // Lines with no colon, or a colon first, are skipped; a repeated header keeps its
                // last value.
                if (colon <= 0) continue;
                req.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }

            int contentLength = 0;
            string cl;
            // A missing or unparseable Content-Length leaves 0, which causes any body to be
            // ignored.
            if (req.Headers.TryGetValue("Content-Length", out cl)) int.TryParse(cl, out contentLength);

            var body = new List<byte>();
            // Body bytes already buffered beyond the header terminator.
            for (int i = headerEnd + 4; i < buf.Count; i++) body.Add(buf[i]);
            // Reading continues until Content-Length bytes arrive or the peer closes; an early
            // close leaves a shorter body, which is decoded as it is.
            while (body.Count < contentLength)
            {
                int n;
                try { n = stream.Read(tmp, 0, tmp.Length); }
                catch (Exception ex) { error = "read body error: " + ex.Message; return false; }
                if (n <= 0) break;
                for (int i = 0; i < n; i++) body.Add(tmp[i]);
                // The size is checked after each read, so the limit can be passed by up to one
                // 4096-byte chunk before rejection.
                if (body.Count > 16 * 1024 * 1024) { error = "request body too large"; return false; }
            }
            // Bytes beyond Content-Length are dropped; for example, with a length of 10 and 14
            // bytes buffered, only the first 10 are decoded.
            req.Body = Encoding.UTF8.GetString(body.ToArray(), 0, Math.Min(contentLength, body.Count));
            return true;
        }

        private static int FindHeaderEnd(List<byte> bytes)
        {
            // The search starts at 3 because the pattern is four bytes, and it returns the index
            // of its first '\r'; for "GET / HTTP/1.1\r\n\r\n" the match completes at 17 and 14 is
            // returned, so the body starts at 18.
            for (int i = 3; i < bytes.Count; i++)
            {
                if (bytes[i] == '\n' && bytes[i - 1] == '\r' && bytes[i - 2] == '\n' && bytes[i - 3] == '\r')
                {
                    return i - 3;
                }
            }
            return -1;
        }

        private void WriteJson(NetworkStream stream, int status, string statusText, object payload)
        {
            string json;
            try { json = JsonConvert.SerializeObject(payload, _json); }
            catch (Exception ex) { json = "{\"error\":\"serialize failed: " + ex.Message.Replace("\"", "'") + "\"}"; }
            byte[] body = Encoding.UTF8.GetBytes(json);
            string head = "HTTP/1.1 " + status + " " + statusText + "\r\n" +
                          "Content-Type: application/json; charset=utf-8\r\n" +
                          "Content-Length: " + body.Length + "\r\n" +
                          "Connection: close\r\n\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        public void Dispose()
        {
            // The flag is cleared first so that the exception Stop causes in AcceptTcpClient is
            // read as shutdown rather than retried.
            _running = false;
            try { _listener?.Stop(); } catch (Exception) { }
            // The wait is capped at 2 s, and a request still in progress can outlast it; the
            // thread is a background thread, so it does not keep the process alive.
            try { if (_thread != null && _thread.IsAlive) _thread.Join(2000); } catch (Exception) { }
            _log.Info("[automation] control server stopped");
        }
    }
}
