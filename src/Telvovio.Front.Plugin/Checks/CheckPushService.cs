/*
 * Turns closed orders into JSON check files in a spool and drains them to the backend. Two feeds
 * fill the spool: OnOrderChanged for one order and Sweep over every order the Front API returns.
 * Both go through Enqueue, which filters the order, builds the payload and stores it under the
 * order id. The timers set up in Start drive Flush through SafeSend and Sweep through SafeSweep.
 * Flush holds a lock, so sends from the timer, the event and the sweep run one at a time. A spool
 * file stays pending until the backend reports it delivered or invalid, and any other outcome is
 * retried on the next pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Telvovio.Front.Plugin.Backend;
using Telvovio.Front.Plugin.Config;
using Telvovio.Front.Plugin.Logging;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Telvovio.Front.Plugin.Checks
{
    /// <summary>
    /// Closed-check export: when a restaurant order opened from a reserve closes, push the check to the backend.
    ///
    /// The OrderChanged event enqueues a just-closed order immediately, and a periodic sweep over the recent
    /// closed orders catches those the event missed. The spool makes enqueue idempotent by restaurant order id.
    /// </summary>
    internal sealed class CheckPushService : IDisposable
    {
        // Sent spool entries are kept this long.
        private static readonly TimeSpan SentRetention = TimeSpan.FromDays(14);

        private readonly PluginConfig _cfg;
        private readonly BackendClient _backend;
        private readonly IPluginLog _log;
        private readonly CheckSpool _spool;

        /// <summary>
        /// These stay null until Start runs. Dispose copes with that through the null-conditional
        /// calls.
        /// </summary>
        private Timer? _retryTimer;
        private Timer? _sweepTimer;
        /// <summary>
        /// Serializes Flush passes so two threads never push the same pending file at once.
        /// </summary>
        private readonly object _gate = new object();

        public CheckPushService(PluginConfig cfg, BackendClient backend, IPluginLog log)
        {
            _cfg = cfg;
            _backend = backend;
            _log = log;
            // Builds the spool eagerly from the configured directory. That directory falls back to
            // the ApplicationData default when it is not set.
            _spool = new CheckSpool(cfg.CheckPushSpoolDir, log);
        }

        /// <summary>
        /// Read from the spool on every access; the counts are not cached.
        /// </summary>
        public int SpoolPending => _spool.CountPending();
        public int SpoolDead => _spool.CountDead();

        public void Start()
        {
            var retry = TimeSpan.FromSeconds(_cfg.CheckPushRetrySeconds);
            var sweep = TimeSpan.FromSeconds(_cfg.CheckPushSweepSeconds);
            // The due time equals the period, so the first timed send and the first timed sweep
            // each come one interval after Start, not right away. Both intervals are positive
            // because PluginConfig.ParseInt rejects zero or less for these keys.
            _retryTimer = new Timer(_ => SafeSend(), null, retry, retry);
            _sweepTimer = new Timer(_ => SafeSweep(), null, sweep, sweep);
            // Sent entries older than SentRetention are pruned at startup as well as after every
            // sweep.
            _spool.PruneSent(SentRetention);
            _log.Info($"[checks] push enabled: spool={_cfg.CheckPushSpoolDir} retry={retry.TotalSeconds}s sweep={sweep.TotalSeconds}s");
        }

        /// <summary>OrderChanged hook: enqueue + nudge a send when an order is closed.</summary>
        public void OnOrderChanged(IOrder order)
        {
            // Every exception is caught and logged, so a failing check export never escapes into
            // the order event.
            try
            {
                if (order == null || order.Status != OrderStatus.Closed)
                {
                    return;
                }
                // Enqueue is true only for a newly spooled order. A repeat Closed event for the
                // same order therefore does not trigger an extra send.
                if (Enqueue(order))
                {
                    // The send runs on the thread pool, so the event returns without waiting for
                    // the backend call. The lock in Flush orders it against the retry timer.
                    ThreadPool.QueueUserWorkItem(_ => SafeSend());
                }
            }
            catch (Exception ex)
            {
                _log.Error("[checks] order-changed handling failed", ex);
            }
        }

        /// <summary>
        /// Periodic missed-order recovery: scans the orders including closed ones,
        /// spools any closed one not already known, then triggers a send.
        /// </summary>
        public object Sweep()
        {
            int added = 0;
            foreach (var order in PluginContext.Operations.GetOrders(false, true))
            {
                // The try is per order, so one failing order is logged and the sweep carries on
                // with the rest.
                try
                {
                    if (order.Status != OrderStatus.Closed)
                    {
                        continue; // not closed → nothing to export yet
                    }
                    if (Enqueue(order))
                    {
                        added++;
                    }
                }
                catch (Exception ex)
                {
                    _log.Warn($"[checks] sweep skipped order {order.Id}: {ex.Message}");
                }
            }
            // An immediate send happens only when the sweep added something. Older pending files
            // wait for the retry timer.
            if (added > 0)
            {
                _log.Info($"[checks] sweep spooled {added} missed closed order(s)");
                SafeSend();
            }
            _spool.PruneSent(SentRetention);
            // Returns an anonymous object with the count of newly spooled orders and the spool
            // status.
            return new { added, status = _spool.Status() };
        }

        /// <summary>One drain pass over the spool. Called by the retry timer / OrderChanged.</summary>
        public object Flush()
        {
            int sent = 0;
            lock (_gate)
            {
                foreach (var path in _spool.ListPending())
                {
                    string json;
                    try
                    {
                        // An unreadable file is left where it is and tried again on the next pass.
                        json = File.ReadAllText(path);
                    }
                    catch (Exception ex)
                    {
                        _log.Warn($"[checks] unreadable spool file {path}: {ex.Message}");
                        continue;
                    }

                    // This call is synchronous and runs inside the lock, so a slow backend delays
                    // every other send until it returns.
                    var outcome = _backend.PushCheck(json);
                    // Only Delivered and PayloadInvalid move the file. Every other outcome leaves
                    // it pending for a retry.
                    if (outcome == CheckPushOutcome.Delivered)
                    {
                        _spool.MarkSent(path);
                        sent++;
                        _log.Info($"[checks] check delivered: order={Path.GetFileNameWithoutExtension(path)}");
                    }
                    else if (outcome == CheckPushOutcome.PayloadInvalid)
                    {
                        // A payload the backend calls invalid goes to the dead-letter area, so it
                        // is not resent on every pass.
                        _spool.MarkDead(path);
                        _log.Warn($"[checks] check rejected by backend (dead-lettered): order={Path.GetFileNameWithoutExtension(path)}");
                    }
                }
            }
            return new { sent, status = _spool.Status() };
        }

        public object Status()
        {
            return new { status = _spool.Status() };
        }

        /// <summary>Build + persist a check payload for a closed restaurant order opened from a reserve. False = skipped.</summary>
        private bool Enqueue(IOrder order)
        {
            if (!order.ReserveId.HasValue)
            {
                return false; // not opened from a reserve
            }
            // For example, a ResultSum of 0 or -50 is skipped and never written to the spool.
            if (order.ResultSum <= 0m)
            {
                return false; // zero/invalid amount → don't clog the spool
            }
            string orderId = order.Id.ToString();
            // This check comes before BuildPayload, so an order already known to the spool costs
            // no reserve lookup.
            if (_spool.IsKnown(orderId))
            {
                return false;
            }
            CheckPayload? payload = BuildPayload(order, orderId);
            if (payload == null)
            {
                return false;
            }
            // A false result from TryAdd is passed on, so callers count and send only entries that
            // were really added.
            bool added = _spool.TryAdd(orderId, JsonConvert.SerializeObject(payload));
            if (added)
            {
                // The log shows the reserve ref when there is one, and otherwise "code:" plus the
                // reservation code.
                _log.Info($"[checks] closed check spooled: order={orderId} number={order.Number} sum={order.ResultSum.ToString(CultureInfo.InvariantCulture)} ref={(payload.PosReserveRef ?? "code:" + payload.ReservationCode)}");
            }
            return added;
        }

        private CheckPayload? BuildPayload(IOrder order, string orderId)
        {
            // Enqueue has already checked ReserveId.HasValue, which is what makes the
            // null-forgiving .Value safe here.
            var reserve = PluginContext.Operations.TryGetReserveById(order.ReserveId!.Value);
            // A missing reserve and a Guid.Empty ExternalId both count as no reserve ref.
            string? posReserveRef = (reserve != null && reserve.ExternalId != Guid.Empty) ? reserve.ExternalId.ToString() : null;
            string? reservationCode = string.IsNullOrWhiteSpace(order.ExternalNumber) ? null : order.ExternalNumber!.Trim();
            // Nothing is spooled here, so a sweep looks at this order again each time it runs
            // until it gains a link.
            if (posReserveRef == null && reservationCode == null)
            {
                _log.Info($"[checks] closed order {orderId} has no Брони link (no reserve ExternalId, no ExternalNumber) — skipped");
                return null;
            }
            // ReservationCode is dropped whenever a reserve ref exists. For example, a reserve
            // with an ExternalId plus an ExternalNumber of " A12 " sends only posReserveRef. A
            // Guid.Empty ExternalId sends reservationCode "A12". Payment lines with a null Type
            // are dropped, and null Payments becomes an empty list.
            var payload = new CheckPayload
            {
                PosReserveRef = posReserveRef,
                ReservationCode = posReserveRef == null ? reservationCode : null,
                Amount = order.ResultSum,
                ExternalRef = orderId,
                OccurredOn = order.CloseTime?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Payments = order.Payments?
                    .Where(p => p.Type != null)
                    .Select(p => new CheckPaymentLine { Amount = p.Sum, TypeName = p.Type.Name, Kind = p.Type.Kind.ToString() })
                    .ToList() ?? new List<CheckPaymentLine>()
            };
            return payload;
        }

        /// <summary>
        /// Swallows and logs every failure, so the timer and thread-pool callbacks never throw.
        /// </summary>
        private void SafeSend()
        {
            try
            {
                Flush();
            }
            catch (Exception ex)
            {
                _log.Error("[checks] send failed", ex);
            }
        }

        private void SafeSweep()
        {
            try
            {
                Sweep();
            }
            catch (Exception ex)
            {
                _log.Error("[checks] sweep failed", ex);
            }
        }

        public void Dispose()
        {
            try { _retryTimer?.Dispose(); } catch (Exception) { }
            try { _sweepTimer?.Dispose(); } catch (Exception) { }
        }
    }
}
