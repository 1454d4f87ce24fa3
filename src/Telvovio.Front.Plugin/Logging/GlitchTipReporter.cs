using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telvovio.Front.Plugin.Logging
{
    /// <summary>
    /// Sends the plugin's own errors to GlitchTip, which speaks the Sentry wire protocol — so
    /// there is no GlitchTip SDK and none is wanted: one POST per event to
    /// <c>/api/&lt;project&gt;/store/</c> is the whole integration.
    ///
    /// Failure policy: <b>nothing here ever disturbs a sale</b>. The queue is bounded and
    /// drop-newest, the worker is a dedicated background thread rather than the timer pool,
    /// all network failures are swallowed, and <see cref="Dispose"/> joins with a hard cap so
    /// plugin unload cannot hang on an unreachable endpoint. A broken GlitchTip degrades to
    /// exactly the behaviour the plugin had before it.
    /// </summary>
    internal sealed class GlitchTipReporter : IDisposable
    {
        /// <summary>
        /// Counted in queued events. Once 64 are waiting, new ones are dropped.
        /// </summary>
        private const int QueueCap = 64;
        /// <summary>
        /// This is a fixed window, not a rolling one: 60 errors in the first ten minutes mute
        /// everything until the hour since _hourStart is up.
        /// </summary>
        private const int MaxEventsPerHour = 60;
        private static readonly TimeSpan SendFailWarnInterval = TimeSpan.FromMinutes(10);

        private readonly string _storeUrl;       // e.g. https://glitchtip.int.example/api/2/store/
        private readonly string _authHeader;
        private readonly string _environment;
        private readonly string _release;
        private readonly string _sdkVersion;
        private readonly JObject _tags;
        private readonly JObject _contexts;
        private readonly IPluginLog _hostLog;

        /// <summary>
        /// Each send is capped at 5 s, which is longer than the 3 s Dispose waits for the worker.
        /// </summary>
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        private readonly ConcurrentQueue<string> _queue = new ConcurrentQueue<string>();
        private readonly AutoResetEvent _signal = new AutoResetEvent(false);
        private readonly Thread _worker;

        private readonly object _budgetLock = new object();
        private DateTime _hourStart = DateTime.UtcNow;
        private int _hourCount;
        /// <summary>
        /// Held as ticks in a long so that Interlocked can read and swap it atomically.
        /// </summary>
        private long _lastSendFailWarnTicks;
        private volatile bool _disposed;

        /// <summary>
        /// Returns null — meaning "reporting off, keep going" — when <paramref name="dsn"/> is
        /// missing or unparseable. A malformed DSN must not be able to stop the plugin loading.
        /// </summary>
        public static GlitchTipReporter TryCreate(string dsn, string environment, IPluginLog hostLog,
            IDictionary<string, string> tags = null)
        {
            // A blank DSN turns reporting off without any warning.
            if (string.IsNullOrWhiteSpace(dsn)) return null;   // quiet: most dev machines have none
            try
            {
                var uri = new Uri(dsn.Trim());
                var key = uri.UserInfo.Split(':')[0];
                // The whole path, with its slashes trimmed, is taken as the project id, so
                // "/sub/7/" gives "sub/7".
                var projectId = uri.AbsolutePath.Trim('/');
                if (key.Length == 0 || projectId.Length == 0)
                    throw new FormatException("DSN must look like https://<key>@host/<projectId>");
                var authority = uri.IsDefaultPort ? uri.Host : uri.Host + ":" + uri.Port;
                return new GlitchTipReporter(uri.Scheme + "://" + authority + "/api/" + projectId + "/store/",
                                             key, environment, hostLog, tags);
            }
            catch (Exception e)
            {
                hostLog?.Warn("[glitchtip] invalid sentry.dsn — error reporting disabled: " + e.Message);
                return null;
            }
        }

        private GlitchTipReporter(string storeUrl, string publicKey, string environment,
            IPluginLog hostLog, IDictionary<string, string> tags)
        {
            _storeUrl = storeUrl;
            _environment = string.IsNullOrWhiteSpace(environment) ? "production" : environment.Trim();
            _hostLog = hostLog;

            var version = typeof(GlitchTipReporter).Assembly.GetName().Version;
            _sdkVersion = version == null ? "0.0.0" : version.ToString(3);   // 0.2.0, not 0.2.0.41236
            _release = "iiko-front-plugin@" + _sdkVersion;

            _authHeader = "Sentry sentry_version=7, sentry_client=telvovio-iiko-front-plugin/" + _sdkVersion +
                          ", sentry_key=" + publicKey;

            // Entries with a blank key or a null value are skipped. Each event gets a deep copy of
            // these.
            _tags = new JObject();
            if (tags != null)
            {
                foreach (var kv in tags)
                    if (!string.IsNullOrWhiteSpace(kv.Key) && kv.Value != null)
                        _tags[kv.Key] = kv.Value;
            }

            _contexts = BuildContexts();

            // A background thread, so it never keeps the process alive at exit.
            _worker = new Thread(SendLoop) { IsBackground = true, Name = "telvovio-glitchtip" };
            _worker.Start();
        }

        private static JObject BuildContexts()
        {
            var contexts = new JObject();
            try
            {
                contexts["os"] = new JObject { ["raw_description"] = Environment.OSVersion.VersionString };
                contexts["runtime"] = new JObject
                {
                    ["name"] = ".NET Framework",
                    ["raw_description"] = ".NET Framework CLR " + Environment.Version
                };
            }
            catch { /* contexts are decoration; never let them break reporter construction */ }
            return contexts;
        }

        /// <summary>
        /// Queues one event and returns immediately. No-op once disposed or over budget.
        /// </summary>
        public void Capture(string message, Exception ex = null)
        {
            if (_disposed) return;
            // Budget is taken before the queue check, so an event dropped by a full queue still
            // uses up one of the 60 per hour.
            if (!TryTakeBudget()) return;
            if (_queue.Count >= QueueCap) return;   // drop-newest: never grow without bound

            // The timestamp is UTC with whole seconds.
            var evt = new JObject
            {
                ["event_id"] = Guid.NewGuid().ToString("N"),
                ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                ["platform"] = "csharp",
                ["level"] = "error",
                ["logger"] = "Telvovio.Front.Plugin",
                ["release"] = _release,
                ["environment"] = _environment,
                ["server_name"] = SafeMachineName(),
                ["sdk"] = new JObject { ["name"] = "telvovio-iiko-front-plugin", ["version"] = _sdkVersion },
                ["tags"] = (JObject)_tags.DeepClone(),
                ["contexts"] = (JObject)_contexts.DeepClone(),
                ["message"] = message ?? ""
            };

            if (ex != null)
            {
                evt["exception"] = new JObject
                {
                    ["values"] = new JArray
                    {
                        new JObject { ["type"] = ex.GetType().FullName, ["value"] = ex.Message ?? "" }
                    }
                };
                // ex.ToString() carries the stack and inner exceptions, which the single "values"
                // entry above lacks.
                evt["extra"] = new JObject { ["stacktrace"] = ex.ToString() };
            }

            _queue.Enqueue(evt.ToString(Formatting.None));
            _signal.Set();
        }

        private bool TryTakeBudget()
        {
            lock (_budgetLock)
            {
                var now = DateTime.UtcNow;
                // The window resets on the first call at least an hour after it began, not on a
                // timer.
                if (now - _hourStart >= TimeSpan.FromHours(1))
                {
                    _hourStart = now;
                    _hourCount = 0;
                }
                if (_hourCount >= MaxEventsPerHour) return false;
                _hourCount++;
                return true;
            }
        }

        private void SendLoop()
        {
            do
            {
                // The 1 s wait lets the loop recheck _disposed even without a signal.
                _signal.WaitOne(1000);
                // Events go out one at a time on this thread, so a slow endpoint delays only the
                // reporter.
                while (_queue.TryDequeue(out var json))
                    Send(json);
                // Loop until disposed AND drained, so a Dispose called right after the final
                // error still gets it out.
            } while (!_disposed || !_queue.IsEmpty);
        }

        private void Send(string json)
        {
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Post, _storeUrl))
                {
                    req.Headers.TryAddWithoutValidation("X-Sentry-Auth", _authHeader);
                    req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    // Blocking is fine here: this runs only on the dedicated worker thread.
                    using (var resp = _http.SendAsync(req).GetAwaiter().GetResult())
                    {
                        // No response-body read, no retry: a non-2xx means GlitchTip heard us and
                        // said no (almost always a bad key), so retrying cannot succeed.
                        if (!resp.IsSuccessStatusCode)
                            WarnSendFailure("HTTP " + (int)resp.StatusCode);
                    }
                }
            }
            catch (Exception e)
            {
                WarnSendFailure(e.Message);
            }
        }

        private void WarnSendFailure(string reason)
        {
            var now = DateTime.UtcNow.Ticks;
            var last = Interlocked.Read(ref _lastSendFailWarnTicks);
            // Warnings are at least 10 min apart. A failure 3 min after the last warning is
            // silent.
            if (now - last < SendFailWarnInterval.Ticks) return;
            // Losing one CAS race just means another thread warned first — same outcome.
            if (Interlocked.CompareExchange(ref _lastSendFailWarnTicks, now, last) == last)
                _hostLog?.Warn("[glitchtip] event delivery failed (further failures muted 10 min): " + reason);
        }

        private static string SafeMachineName()
        {
            try { return Environment.MachineName; } catch { return "unknown"; }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Set before the signal, so the woken loop sees it and exits once the queue is
            // drained.
            _disposed = true;
            _signal.Set();
            // If the join times out, the worker may still be sending. Disposing _http below makes
            // that send fail, and Send catches the failure.
            try { _worker.Join(TimeSpan.FromSeconds(3)); } catch { }   // bounded: never hang unload
            try { _signal.Dispose(); } catch { }
            _http.Dispose();
        }
    }
}
