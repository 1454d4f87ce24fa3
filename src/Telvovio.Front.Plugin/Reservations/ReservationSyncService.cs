using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Telvovio.Front.Plugin.Backend;
using Telvovio.Front.Plugin.Config;
using Telvovio.Front.Plugin.Logging;

namespace Telvovio.Front.Plugin.Reservations
{
    /// <summary>
    /// Keeps the local <see cref="ReservationStore"/> in step with the backend.
    ///
    /// Delta cursor, not full pull: the backend hands back only what changed since the
    /// store's revision, and this service folds it in. A scheduled full resync starts
    /// again from cursor 0, and the backend may order a rebuild when it cannot serve
    /// the local cursor.
    /// </summary>
    internal sealed class ReservationSyncService : IDisposable
    {
        /// Hard cap on pages per run: a backend that keeps answering hasMore must not
        /// spin this service forever on one timer tick.
        private const int MaxPagesPerRun = 20;

        private static readonly TimeSpan FirstRunDelay = TimeSpan.FromSeconds(5);

        /// A mirror this stale means discounts are being served from terms that may
        /// no longer be correct — worth a warning on every tick while sync is failing.
        private static readonly TimeSpan LoudStaleness = TimeSpan.FromHours(24);

        private readonly PluginConfig _cfg;
        private readonly BackendClient _backend;
        private readonly ReservationStore _store;
        private readonly IPluginLog _log;
        private readonly object _runGate = new object();

        private Timer _timer;

        // Guards the status snapshot fields. A status read racing the timer thread
        // must not see lastOkAt from tick N with consecutiveFailures from tick N+1.
        private readonly object _stateGate = new object();
        private DateTimeOffset? _lastOkAt;
        private DateTimeOffset? _lastAttemptAt;
        private DateTimeOffset? _lastFullResyncAt;
        private string _lastError;
        private int _consecutiveFailures;
        private int _lastReceived;

        public ReservationSyncService(PluginConfig cfg, BackendClient backend, ReservationStore store, IPluginLog log)
        {
            _cfg = cfg;
            _backend = backend;
            _store = store;
            _log = log;
        }

        public void Start()
        {
            var interval = TimeSpan.FromSeconds(_cfg.MirrorSyncSeconds);
            // The first tick comes after FirstRunDelay, then every MirrorSyncSeconds. An interval
            // of 0 makes the timer run the sync once only.
            _timer = new Timer(
                _ => SafeSync(),
                null,
                FirstRunDelay,
                interval);
            _log.Info($"[mirror] reservation sync every {interval.TotalSeconds}s " +
                      $"(store revision {_store.Revision}, {_store.All().Count} record(s) on disk)");
        }

        /// How stale the mirror is, measured against the last successful contact with
        /// the backend and falling back to the newest record we hold if we have never
        /// synced this process.
        public TimeSpan? Age()
        {
            DateTimeOffset? lastOk;
            lock (_stateGate) lastOk = _lastOkAt;
            // With no successful sync and no row carrying UpdatedAt, this returns null, and
            // StaleReason treats null as not stale.
            if (lastOk.HasValue) return DateTimeOffset.Now - lastOk.Value;

            var newest = _store.All().Where(t => t.UpdatedAt.HasValue)
                .Select(t => t.UpdatedAt.Value).ToList();
            return newest.Count == 0 ? (TimeSpan?)null : DateTimeOffset.Now - newest.Max();
        }

        /// Runs one sync to completion and reports what happened. Exposed for an
        /// on-demand sync; the timer uses <see cref="SafeSync"/>.
        public IDictionary<string, object> SyncNow()
        {
            // Serialises timer ticks and on-demand calls. A tick that fires during a long run
            // waits instead of overlapping it.
            lock (_runGate)
            {
                // This is recorded before the first request, so a run that fails on page one still
                // shows an attempt.
                lock (_stateGate) _lastAttemptAt = DateTimeOffset.Now;

                int received = 0, pages = 0;
                bool resynced = false;
                // Decided once per run, so a run that has started as a full resync stays one on
                // every page.
                bool wantFullResync = DueForFullResync();

                // After MaxPagesPerRun pages that all report hasMore, the loop ends and the run
                // still counts as a success. The remainder arrives on later ticks.
                while (pages < MaxPagesPerRun)
                {
                    // The first page of a scheduled full resync asks for cursor 0, the
                    // same initial sync every subscriber does at start-up. Sending the
                    // real cursor instead would let a backend that trims its table from
                    // the top keep flagging "too old" forever and never rebuild.
                    long since = (wantFullResync && pages == 0) ? 0 : _store.Revision;
                    ReservationSyncResponse page = _backend.SyncReservations(
                        since, _cfg.MirrorPageSize, out string error);

                    if (page == null)
                    {
                        int failures;
                        lock (_stateGate)
                        {
                            failures = ++_consecutiveFailures;
                            _lastError = error;
                        }
                        // Warn, not Error: an unreachable backend is expected during
                        // deploys and must not flood the error channel.
                        _log.Warn($"[mirror] sync failed (attempt {failures}, cursor stays at {since}): {error}");
                        // Pages already applied in this run stay applied and saved.
                        // _lastFullResyncAt is not stamped, so a scheduled full resync is tried
                        // again on the next tick. No pruning happens.
                        return Outcome(ok: false, error);
                    }

                    pages++;
                    var incoming = page.Reservations ?? new List<ReservationTerms>();

                    // fullResync may be repeated on every page of a run, but the desired
                    // effect is one rebuild, not one per page, which would each time throw
                    // away what was received earlier in the same run.
                    bool rebuild = page.FullResync && !resynced;
                    if (rebuild)
                        _log.Info($"[mirror] backend ordered a full resync (local cursor {since} not serviceable) — rebuilding the mirror");
                    // Once any page carries FullResync, no later page in the run can rebuild
                    // again.
                    resynced |= page.FullResync;

                    // A rebuild clears the rows and resets the cursor to 0 before this page is
                    // folded in. The cursor then becomes this page's revision.
                    _store.ApplyBatch(incoming, page.Revision, rebuild);
                    received += incoming.Count;

                    if (!page.HasMore) break;

                    // A page that claims more to come but does not move the cursor is
                    // a backend bug that would otherwise burn the whole page budget
                    // fetching the same rows. Bail rather than spin.
                    if (_store.Revision <= since)
                    {
                        _log.Warn($"[mirror] backend reports hasMore but the cursor did not advance past {since} — stopping this run");
                        break;
                    }
                }

                lock (_stateGate)
                {
                    _consecutiveFailures = 0;
                    _lastError = null;
                    _lastOkAt = DateTimeOffset.Now;
                    _lastReceived = received;
                    // A scheduled run from cursor 0 counts as a full resync even when no page
                    // carried FullResync.
                    if (resynced || wantFullResync) _lastFullResyncAt = DateTimeOffset.Now;
                }

                if (received > 0)
                {
                    _log.Info($"[mirror] synced {received} reservation(s) in {pages} page(s); " +
                              $"revision now {_store.Revision}, {_store.All().Count} held");
                }

                // Pruning runs only after a successful run.
                int pruned = _store.Prune(TimeSpan.FromDays(_cfg.MirrorRetentionDays), DateTimeOffset.Now);
                if (pruned > 0)
                {
                    _log.Info($"[mirror] pruned {pruned} reservation(s) past the retention window");
                }

                return Outcome(ok: true, null);
            }
        }

        private IDictionary<string, object> Outcome(bool ok, string error)
        {
            // The same snapshot as Status, with ok and error added. error is null on success.
            var d = Status();
            d["ok"] = ok;
            d["error"] = error;
            return d;
        }

        private bool DueForFullResync()
        {
            // A value of 0 or less turns off the scheduled full resync. Rebuilds ordered by the
            // backend still happen.
            if (_cfg.MirrorFullResyncHours <= 0) return false;
            lock (_stateGate)
            {
                // _lastFullResyncAt lives only in memory. When the setting is enabled, every
                // process start begins with a full resync from cursor 0.
                if (_lastFullResyncAt == null) return true;   // first boot
                return DateTimeOffset.Now - _lastFullResyncAt.Value >=
                       TimeSpan.FromHours(_cfg.MirrorFullResyncHours);
            }
        }

        public IDictionary<string, object> Status()
        {
            // Age is read before _stateGate is taken, so ageSeconds can come from a slightly
            // earlier instant than the other fields.
            var age = Age();
            lock (_stateGate)
            {
                var d = new Dictionary<string, object>
                {
                    ["enabled"] = true,
                    ["store"] = _store.Status(),
                    ["lastSyncAt"] = _lastOkAt,
                    ["lastAttemptAt"] = _lastAttemptAt,
                    ["lastFullResyncAt"] = _lastFullResyncAt,
                    ["lastError"] = _lastError,
                    ["consecutiveFailures"] = _consecutiveFailures,
                    ["lastReceived"] = _lastReceived,
                };
                // Rounded to whole seconds, so 89.6 s gives 90. The value is null when Age is
                // null.
                d["ageSeconds"] = age.HasValue ? (long?)Math.Round(age.Value.TotalSeconds) : null;
                d["syncIntervalSeconds"] = _cfg.MirrorSyncSeconds;
                return d;
            }
        }

        /// Called from the timer. Catches everything: an exception escaping a timer
        /// callback would take the host process down with it.
        private void SafeSync()
        {
            try
            {
                SyncNow();

                // Speak up while the mirror is both stale and failing. A stale-but-healthy
                // mirror is normal (nothing changed yet); stale-AND-failing is the story
                // that matters.
                bool failing;
                // This is read after SyncNow returns, so a failure in this same tick counts.
                lock (_stateGate) failing = _consecutiveFailures > 0;
                var age = Age();
                // For example, a last success 30 h ago combined with a failing sync warns on every
                // tick until a run succeeds.
                if (failing && age.HasValue && age.Value > LoudStaleness)
                {
                    _log.Warn($"[mirror] sync has been failing and the mirror is {age.Value.TotalHours:0.0}h old — " +
                              "discounts are being served from stale terms");
                }
            }
            catch (Exception e)
            {
                _log.Error("[mirror] sync tick failed", e);
            }
        }

        public void Dispose()
        {
            // Timer.Dispose without a wait handle does not wait, so a sync already running will
            // still complete.
            try { _timer?.Dispose(); } catch { }
        }
    }
}
