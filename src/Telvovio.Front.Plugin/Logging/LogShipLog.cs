using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Telvovio.Front.Plugin.Backend;
using Newtonsoft.Json;

namespace Telvovio.Front.Plugin.Logging
{
    /// <summary>
    /// Wraps the host log and, once a <see cref="LogShipper"/> is attached, also hands every
    /// record to it. Shipping is best-effort and never throws into callers.
    /// </summary>
    internal sealed class LogShipLog : IPluginLog
    {
        private readonly IPluginLog _inner;
        /// <summary>
        /// Attach may run on another thread after logging has started; volatile makes the new
        /// shipper visible to callers without taking a lock.
        /// </summary>
        private volatile LogShipper _shipper;

        public LogShipLog(IPluginLog inner)
        {
            _inner = inner;
        }

        public void Attach(LogShipper shipper)
        {
            _shipper = shipper;
        }

        public void Info(string message)
        {
            _inner.Info(message);
            Ship(LogShipLevel.Info, message, null);
        }

        public void Warn(string message)
        {
            _inner.Warn(message);
            Ship(LogShipLevel.Warn, message, null);
        }

        public void Error(string message, Exception ex = null)
        {
            _inner.Error(message, ex);
            Ship(LogShipLevel.Error, message, ex);
        }

        private void Ship(LogShipLevel level, string message, Exception ex)
        {
            // Read the field once so the null check and the call use the same shipper even if
            // Attach runs in between.
            var shipper = _shipper;
            if (shipper == null) return;
            try { shipper.Ship(level, message, ex); } catch { /* shipping must never throw into callers */ }
        }
    }

    /// <summary>
    /// The plugin's own logging, shipped to Loki through the backend.
    ///
    /// The shipper sends through its <see cref="ILogShipTransport"/> — one more POST — rather
    /// than depending on a logging library the plugin cannot safely ship.
    ///
    /// Delivery model: a bounded queue flushed by a dedicated background thread. When the
    /// queue is full the oldest records are dropped and counted, so a backend outage is
    /// visible as a number instead of a gap nobody can explain.
    ///
    /// Failure policy: <b>nothing here ever disturbs a sale</b>. Every network failure is
    /// swallowed, <see cref="Dispose"/> does not wait for the worker, and the host log keeps
    /// working alongside — <see cref="LogShipLog"/> wraps it, it does not replace it.
    /// </summary>
    internal sealed class LogShipper : IDisposable
    {
        private const int QueueCap = 2000;
        private const int DefaultBatch = 500;
        private const int DefaultIntervalSeconds = 10;

        /// <summary>A backend verdict can slow the plugin down, never let it starve the queue.</summary>
        private const int MaxIntervalSeconds = 300;

        private static readonly TimeSpan FailureWarnInterval = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan DropReportInterval = TimeSpan.FromMinutes(10);

        private readonly ILogShipTransport _backend;
        private readonly IPluginLog _hostLog;
        private readonly string _agentVersion;

        private readonly ConcurrentQueue<LogShipRecord> _queue = new ConcurrentQueue<LogShipRecord>();
        // Mutable verdict state. Guarded by _stateLock because the worker thread writes it and the
        // caller threads read it on every Info()/Warn()/Error().
        private readonly object _stateLock = new object();

        private Thread _worker;
        private int _batch = DefaultBatch;
        private int _intervalSeconds = DefaultIntervalSeconds;
        private LogShipLevel _level;
        private bool _enabled = true;
        private int _dropped;                       // updated with Interlocked, never under _stateLock
        private int _consecutiveFailures;
        private DateTime _lastFailureWarnUtc = DateTime.MinValue;
        private DateTime _lastDropReportUtc = DateTime.UtcNow;
        private volatile bool _disposed;

        public LogShipper(ILogShipTransport backend, IPluginLog hostLog)
        {
            _backend = backend;
            _hostLog = hostLog;
            var version = typeof(LogShipper).Assembly.GetName().Version;
            // ToString(3) yields major.minor.build. An assembly without a version reports "0.0.0".
            _agentVersion = version == null ? "0.0.0" : version.ToString(3);
        }

        public void Start()
        {
            if (_worker != null) return;
            // A background thread does not keep the process alive, and Dispose depends on that
            // because it never joins this thread.
            _worker = new Thread(SendLoop) { IsBackground = true, Name = "telvovio-logship" };
            _worker.Start();
        }

        /// <summary>
        /// Queues one record. No-op below the server-granted level, once disabled, or once
        /// disposed — filtering happens on the caller's thread so the queue cannot be used to
        /// smuggle a flood past the level filter.
        /// </summary>
        public void Ship(LogShipLevel level, string message, Exception ex = null)
        {
            if (_disposed) return;
            lock (_stateLock)
            {
                // The comparison uses the enum's declared order: a record passes only when its
                // level is at or above the granted one.
                if (!_enabled || level < _level) return;
            }

            // Oldest records go first, and each one is counted into _dropped for ReportDrops.
            // Count and Enqueue are separate steps, so concurrent callers can briefly push the
            // queue a little past QueueCap.
            while (_queue.Count >= QueueCap && _queue.TryDequeue(out _))
            {
                Interlocked.Increment(ref _dropped);
            }

            var record = new LogShipRecord
            {
                Ts = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                Level = level.ToString().ToUpperInvariant(),
                Message = message ?? "",
                Logger = "Telvovio.Front.Plugin"
            };
            if (ex != null)
            {
                record.Fields = new Dictionary<string, string>
                {
                    ["error.type"] = ex.GetType().FullName ?? "",
                    ["error.message"] = ex.Message ?? "",
                    ["error.stack"] = Truncate(ex.ToString(), 4000)
                };
            }
            _queue.Enqueue(record);
        }

        /// <summary>
        /// Whether a record at <paramref name="level"/> would actually be queued right now:
        /// shipping is enabled and that level is at or above the granted one.
        ///
        /// Lets a caller skip building costly record detail for the case where nothing will ship.
        /// </summary>
        public bool IsShipping(LogShipLevel level)
        {
            lock (_stateLock) return _enabled && level >= _level;
        }

        // --- worker ----------------------------------------------------------

        private void SendLoop()
        {
            // The worker sleeps before its first flush, so the first batch goes out one interval
            // after Start. _disposed is checked only after the sleep and flush, so one more batch
            // can still be sent after Dispose.
            do
            {
                TimeSpan wait;
                lock (_stateLock)
                {
                    // Back off while the backend is unreachable: a degraded backend is exactly
                    // when flooding it with one POST every interval helps nobody.
                    var seconds = _intervalSeconds;
                    // Doubling per consecutive failure, for example with a 10 s interval: 0
                    // failures gives 10 s, 3 failures give 80 s, and 5 failures give 320 s,
                    // clamped to 300 s. Doubling stops once the cap is reached, so seconds cannot
                    // overflow.
                    for (var i = 0; i < _consecutiveFailures && seconds < MaxIntervalSeconds; i++)
                        seconds *= 2;
                    wait = TimeSpan.FromSeconds(Math.Min(seconds, MaxIntervalSeconds));
                }
                Thread.Sleep(wait);
                try
                {
                    Flush();
                    ReportDrops();
                }
                catch
                {
                    // A shipping problem must never become a worker-thread crash: the thread is
                    // what every later flush depends on.
                }
            } while (!_disposed);
        }

        /// <summary>
        /// Sends one batch now. Internal rather than private so a test can drive it directly.
        /// </summary>
        internal void Flush()
        {
            var batch = Take();
            // An empty queue sends nothing, and the failure count and the current verdict stay as
            // they are.
            if (batch.Count == 0) return;

            var json = JsonConvert.SerializeObject(
                new LogShipRequest { AgentVersion = _agentVersion, Records = batch });
            var response = _backend.PushLogs(json);
            // A null response means the backend was unreachable. The batch has already been
            // dequeued, so it is lost: it is added to _dropped and never requeued.
            if (response == null)
            {
                // Lost, because the backend was unreachable. Counted and rate-limited-WARN'd
                // rather than retried.
                Interlocked.Add(ref _dropped, batch.Count);
                _consecutiveFailures++;
                WarnSendFailure(batch.Count);
                return;
            }
            // Any response, even one that turns shipping off, resets the backoff to the plain
            // interval.
            _consecutiveFailures = 0;
            ApplyVerdict(response);
        }

        /// <summary>Dequeues up to one batch of records.</summary>
        internal List<LogShipRecord> Take()
        {
            int batch;
            lock (_stateLock) { batch = _batch; }
            // Capacity is bounded by what is queued now, so a large granted batch size does not
            // preallocate a large list.
            var take = new List<LogShipRecord>(Math.Min(batch, _queue.Count));
            while (take.Count < batch && _queue.TryDequeue(out var r)) take.Add(r);
            return take;
        }

        private void ApplyVerdict(LogShipResponse response)
        {
            bool changed;
            lock (_stateLock)
            {
                // A missing or unknown level name becomes Info.
                var level = ParseLevel(response.EffectiveLevel);
                // Only enabled and level count as a change. A new batch size or interval on its
                // own is applied without a host-log line.
                changed = _enabled != response.Enabled || _level != level;
                _enabled = response.Enabled;
                _level = level;
                // A zero or negative value keeps the previous setting. With a batch of zero, Take
                // would return nothing and the queue would only ever fill.
                if (response.MaxBatchRecords > 0) _batch = response.MaxBatchRecords;
                if (response.MinIntervalSeconds > 0) _intervalSeconds = response.MinIntervalSeconds;
            }

            if (!response.Enabled)
            {
                // Honour "off" by emptying the queue too — otherwise records already buffered
                // keep shipping for up to one interval after shipping was turned off.
                while (_queue.TryDequeue(out _)) { }
            }

            // A verdict is worth leaving a trace of in the host log: nothing else ties a
            // sudden change of Loki volume to a backend decision.
            if (changed)
            {
                _hostLog?.Info("[logship] level set by server: level=" + response.EffectiveLevel +
                               " enabled=" + response.Enabled +
                               " maxBatch=" + response.MaxBatchRecords +
                               " intervalSeconds=" + response.MinIntervalSeconds);
            }
        }

        // --- reporting the loss itself ----------------------------------------

        private void WarnSendFailure(int lost)
        {
            var now = DateTime.UtcNow;
            lock (_stateLock)
            {
                // _lastFailureWarnUtc starts at MinValue, so the first failure warns at once;
                // after that it warns at most once per 10 minutes. Losses from suppressed warnings
                // still reach _dropped.
                if (now - _lastFailureWarnUtc < FailureWarnInterval) return;
                _lastFailureWarnUtc = now;
            }
            _hostLog?.Warn("[logship] log delivery failed — " + lost +
                           " records dropped (host log still has them)");
        }

        /// <summary>
        /// Writes the accumulated drop count into the host log, at most once per interval — so
        /// even a fully dark backend leaves the drop count somewhere a shop can be asked about.
        /// </summary>
        private void ReportDrops()
        {
            // _lastDropReportUtc starts at construction time, so the first drop report comes no
            // earlier than 10 minutes after the shipper is created.
            if (DateTime.UtcNow - _lastDropReportUtc < DropReportInterval) return;
            _lastDropReportUtc = DateTime.UtcNow;
            // Exchange reads and resets the count in one step, so drops counted by caller threads
            // in the meantime are not lost.
            var dropped = Interlocked.Exchange(ref _dropped, 0);
            if (dropped > 0)
                _hostLog?.Warn("[logship] " + dropped + " log records dropped before reaching Loki");
        }

        /// <summary>
        /// Maps the backend's level vocabulary onto this assembly's levels. TRACE/DEBUG
        /// fold into INFO (the finest this plugin can actually emit is INFO anyway);
        /// OFF turns shipping off, and an unknown name falls back to INFO.
        /// </summary>
        internal static LogShipLevel ParseLevel(string name)
        {
            // Matching is trimmed and case-insensitive, and null goes through the default branch
            // to Info.
            switch ((name ?? "").Trim().ToUpperInvariant())
            {
                case "TRACE":
                case "DEBUG":
                case "INFO":
                    return LogShipLevel.Info;
                case "WARN":
                    return LogShipLevel.Warn;
                case "ERROR":
                    return LogShipLevel.Error;
                case "OFF":
                    return LogShipLevel.Off;
                default:
                    return LogShipLevel.Info;
            }
        }

        private static string Truncate(string s, int max)
        {
            // A null, empty or short string is returned unchanged.
            if (string.IsNullOrEmpty(s) || s.Length <= max) return s;
            return s.Substring(0, max) + "…";
        }

        public void Dispose()
        {
            // Deliberately does not interrupt or join the worker: it may be parked in a POST,
            // and plugin unload must not wait on that. The thread is a background thread, so it
            // still ends with the process.
            _disposed = true;
        }
    }
}
