// Stand-in for the Telvovio backend (the POS integration routes that BackendClient calls) and for GlitchTip
// (its store endpoint), servers that can't be had here. One HttpListener; it keeps what arrives and works its
// answers out from what it holds. Routes under /api/v1 answer the {"data":…} / {"error":{code,message}}
// envelope and need X-Pos-Token. For a person or a test:
//   POST /stub/reservations   rows to hold (an object or an array), each upsert taking the next revision
//   POST /stub/logs           the log verdict the logs route answers (enabled, effectiveLevel, batch, interval)
//   POST /stub/commands       agent commands (an array) handed out once, on the next checkin
//   GET  /stub/state          everything kept
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public sealed class BackendServer : IDisposable
    {
        private const string Api = "/api/v1/integrations/pos/iiko/";
        private static readonly Regex StorePath = new Regex("^/api/([^/]+)/store/?$");
        private static readonly Regex CommandResultPath = new Regex("^" + Api + "agent/commands/([^/]+)/result$");

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _posToken;
        private readonly object _gate = new object();
        private readonly JArray _reservations = new JArray();
        private readonly JArray _resolves = new JArray();
        private readonly JArray _checks = new JArray();
        private readonly JArray _logs = new JArray();
        private readonly JArray _checkins = new JArray();
        private readonly JArray _commands = new JArray();
        private readonly JArray _commandResults = new JArray();
        private readonly JArray _events = new JArray();
        private JObject _logVerdict = new JObject { ["enabled"] = true, ["effectiveLevel"] = "INFO", ["maxBatchRecords"] = 500, ["minIntervalSeconds"] = 10 };
        private long _revision;

        public BackendServer(string prefix, string posToken)
        {
            _listener.Prefixes.Add(prefix);
            _posToken = posToken;
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = _listener.GetContext(); }
                    catch (Exception) { break; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                }
            }) { IsBackground = true, Name = "backend-stub" }.Start();
        }

        /// <summary>What GET /stub/state answers.</summary>
        public JObject State()
        {
            lock (_gate)
            {
                return JObject.FromObject(new
                {
                    revision = _revision,
                    reservations = _reservations,
                    resolves = _resolves,
                    checks = _checks,
                    logs = _logs,
                    logVerdict = _logVerdict,
                    checkins = _checkins,
                    commands = _commands,
                    commandResults = _commandResults,
                    events = _events,
                });
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            int status;
            JToken answer;
            try
            {
                string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                lock (_gate)
                {
                    (status, answer) = Route(ctx.Request, body.Length == 0 ? null : JToken.Parse(body));
                }
            }
            catch (Exception e)
            {
                (status, answer) = Error(e is JsonException ? 400 : 500, "bad_request", e.Message);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private (int, JToken) Route(HttpListenerRequest req, JToken body)
        {
            string path = req.Url.AbsolutePath;
            string route = req.HttpMethod + " " + path;
            var store = StorePath.Match(path);
            if (req.HttpMethod == "POST" && store.Success)
            {
                return StoreEvent(store.Groups[1].Value, req.Headers["X-Sentry-Auth"], (JObject)body);
            }
            if (req.Headers["X-Pos-Token"] != _posToken)
            {
                return Error(401, "unauthorized", "missing/invalid X-Pos-Token");
            }
            var commandResult = CommandResultPath.Match(path);
            if (req.HttpMethod == "POST" && commandResult.Success)
            {
                _commandResults.Add(new JObject { ["id"] = commandResult.Groups[1].Value, ["result"] = body, ["receivedAt"] = Now() });
                return Data(new JObject { ["ok"] = true });
            }
            switch (route)
            {
                case "GET " + Api + "reservations/sync":
                    return Sync(long.Parse(req.QueryString["since"] ?? "0"), Math.Max(1, int.Parse(req.QueryString["limit"] ?? "500")));
                case "POST " + Api + "resolve-discount":
                    return Resolve((JObject)body);
                case "POST " + Api + "checks":
                    return Check((JObject)body);
                case "POST " + Api + "logs":
                    return Logs((JObject)body);
                case "POST " + Api + "agent/checkin":
                    _checkins.Add(body);
                    var handedOut = new JArray(_commands);
                    _commands.Clear();
                    return Data(new JObject
                    {
                        ["commands"] = handedOut,
                        ["config"] = new JObject(),
                        ["directives"] = new JObject { ["checkinIntervalSeconds"] = 60, ["minSupportedVersion"] = "0.0.0" },
                    });
                case "POST /stub/reservations":
                    foreach (JObject row in body is JArray rows ? rows : new JArray(body))
                    {
                        Upsert(row);
                    }
                    return Data(new JObject { ["revision"] = _revision });
                case "POST /stub/logs":
                    _logVerdict = (JObject)body;
                    return Data(_logVerdict);
                case "POST /stub/commands":
                    foreach (JObject command in (JArray)body)
                    {
                        command["id"] = command["id"] ?? Guid.NewGuid().ToString();
                        command["issuedAt"] = Now();
                        _commands.Add(command);
                    }
                    return Data(_commands);
                case "GET /stub/state":
                    return Data(State());
                default:
                    return Error(404, "not_found", "no route for " + route);
            }
        }

        /// <summary>A row replaces the held one with the same reserve ref (else code) and takes the next revision.</summary>
        private void Upsert(JObject row)
        {
            string key = Key(row);
            var held = _reservations.Children<JObject>().FirstOrDefault(r => string.Equals(Key(r), key, StringComparison.OrdinalIgnoreCase));
            held?.Remove();
            row["revision"] = ++_revision;
            row["updatedAt"] = Now();
            _reservations.Add(row);
        }

        private static string Key(JObject row) => (string)row["posReserveRef"] ?? (string)row["reservationCode"];

        /// <summary>Rows past the cursor in revision order, a page at a time; a cursor above the newest revision
        /// (a log the backend no longer has) orders a full resync from 0.</summary>
        private (int, JToken) Sync(long since, int limit)
        {
            bool fullResync = since > _revision;
            long from = fullResync ? 0 : since;
            var rows = _reservations.Children<JObject>().Where(r => (long)r["revision"] > from).ToList();
            var page = rows.Take(limit).ToList();
            return Data(new JObject
            {
                ["revision"] = page.Count > 0 ? (long)page.Last()["revision"] : _revision,
                ["fullResync"] = fullResync,
                ["hasMore"] = rows.Count > page.Count,
                ["reservations"] = new JArray(page),
            });
        }

        /// <summary>The held row whose reservation code is the order's external number: matched when it is
        /// discount-eligible and inside its window; the amount is its percent of the order sum, capped.</summary>
        private (int, JToken) Resolve(JObject request)
        {
            _resolves.Add(request);
            string code = ((string)request["externalNumber"] ?? "").Trim();
            var row = _reservations.Children<JObject>().FirstOrDefault(r => string.Equals((string)r["reservationCode"], code, StringComparison.OrdinalIgnoreCase));
            var now = DateTimeOffset.Now;
            int percent = (int?)row?["discountPercent"] ?? 0;
            bool matched = row != null && (bool?)row["discountEligible"] == true && percent > 0
                           && !((DateTimeOffset?)row["validFrom"] > now) && !((DateTimeOffset?)row["validTo"] < now);
            if (!matched)
            {
                return Data(new JObject { ["matched"] = false });
            }
            decimal amount = Math.Round((decimal)request["orderSum"] * percent / 100m, 2, MidpointRounding.AwayFromZero);
            decimal cap = (decimal?)row["discountCapAmount"] ?? 0m;
            return Data(new JObject
            {
                ["matched"] = true,
                ["reservationCode"] = row["reservationCode"],
                ["discountPercent"] = percent,
                ["discountAmount"] = cap > 0 ? Math.Min(amount, cap) : amount,
                ["currency"] = "RUB",
                ["idempotencyKey"] = request["posOrderId"] + ":" + code,
            });
        }

        /// <summary>A check needs a reserve ref or a reservation code and a positive amount; it is kept once per externalRef.</summary>
        private (int, JToken) Check(JObject check)
        {
            if (string.IsNullOrWhiteSpace((string)check["posReserveRef"]) && string.IsNullOrWhiteSpace((string)check["reservationCode"]))
            {
                return Error(400, "invalid_payload", "posReserveRef or reservationCode is required");
            }
            if (((decimal?)check["amount"] ?? 0m) <= 0m)
            {
                return Error(400, "invalid_payload", "amount must be positive");
            }
            bool duplicate = _checks.Any(c => (string)c["externalRef"] == (string)check["externalRef"]);
            if (!duplicate)
            {
                _checks.Add(check);
            }
            return Data(new JObject { ["accepted"] = true, ["duplicate"] = duplicate });
        }

        private (int, JToken) Logs(JObject batch)
        {
            var records = (JArray)batch["records"] ?? new JArray();
            bool enabled = (bool)_logVerdict["enabled"];
            if (enabled)
            {
                foreach (var record in records) _logs.Add(record);
            }
            var answer = (JObject)_logVerdict.DeepClone();
            answer["accepted"] = enabled ? records.Count : 0;
            answer["dropped"] = enabled ? 0 : records.Count;
            return Data(answer);
        }

        /// <summary>GlitchTip's store endpoint: a Sentry event with an X-Sentry-Auth header that carries a key.</summary>
        private (int, JToken) StoreEvent(string project, string auth, JObject evt)
        {
            // Any sentry_key in the header is taken for any project and kept with the event, while
            // GlitchTip, like Sentry, refuses an event whose key is not one of that project's
            // keys.
            var key = Regex.Match(auth ?? "", @"sentry_key=([^,\s]+)");
            if (!key.Success)
            {
                return Error(401, "unauthorized", "X-Sentry-Auth with a sentry_key is required");
            }
            _events.Add(new JObject { ["project"] = project, ["key"] = key.Groups[1].Value, ["event"] = evt });
            return (200, new JObject { ["id"] = evt["event_id"] });
        }

        private static string Now() => DateTimeOffset.Now.ToString("O");

        private static (int, JToken) Data(JToken data) => (200, new JObject { ["data"] = data });

        private static (int, JToken) Error(int status, string code, string message)
        {
            return (status, new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } });
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
