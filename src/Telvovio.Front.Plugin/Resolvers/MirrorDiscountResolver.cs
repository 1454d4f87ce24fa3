/*
 * Looks the order up in the reservation store by reserve reference, else by external number. A
 * missing row or a stale mirror goes to the fallback resolver when there is one, else becomes no
 * discount. A fresh row must still pass its validity window, widened by the configured grace
 * minutes, before a decision is built from it. The amount in that decision is computed for the
 * order sum.
 */
using System;
using Telvovio.Front.Plugin.Config;
using Telvovio.Front.Plugin.Discounts;
using Telvovio.Front.Plugin.Logging;
using Telvovio.Front.Plugin.Reservations;

namespace Telvovio.Front.Plugin.Resolvers
{
    /// <summary>
    /// resolverMode=mirror: decides from the local mirror of reservation terms, by the reserve's ExternalId,
    /// else by the order's external number as reservation code. A missing row or a mirror staler than
    /// mirror.maxStalenessMinutes goes to the fallback (the backend) when there is one.
    /// </summary>
    internal sealed class MirrorDiscountResolver : IDiscountResolver
    {
        private readonly PluginConfig _cfg;
        private readonly ReservationStore _store;
        /// <summary>
        /// Null when no backend is configured. Age is then unknown, and the mirror is never judged
        /// stale.
        /// </summary>
        private readonly ReservationSyncService? _sync;
        private readonly IDiscountResolver? _fallback;
        private readonly IPluginLog _log;

        public MirrorDiscountResolver(PluginConfig cfg, ReservationStore store, ReservationSyncService? sync, IDiscountResolver? fallback, IPluginLog log)
        {
            _cfg = cfg;
            _store = store;
            _sync = sync;
            _fallback = fallback;
            _log = log;
        }

        public DiscountDecision Resolve(OrderContext ctx)
        {
            var terms = _store.Find(ctx.PosReserveRef, ctx.ExternalNumber);
            // Staleness is checked only when a row was found; a miss takes the first reason.
            string? miss = terms == null ? "no reservation terms in the mirror for this order" : StaleReason();
            if (miss != null)
            {
                if (_fallback == null)
                {
                    return DiscountDecision.None(miss);
                }
                _log.Info($"[mirror] {miss} — asking the backend");
                return _fallback.Resolve(ctx);
            }

            // A row outside its window is a final no: this path never reaches the fallback.
            if (!terms!.IsApplicableAt(DateTimeOffset.Now, TimeSpan.FromMinutes(_cfg.MirrorWindowGraceMinutes), out string reason))
            {
                return DiscountDecision.None(reason);
            }
            // No idempotency key is set here, unlike the backend's decision.
            return new DiscountDecision
            {
                Matched = true,
                DiscountPercent = terms.DiscountPercent,
                DiscountAmount = terms.AmountFor(ctx.OrderSum),
                ReservationCode = terms.ReservationCode,
                Source = "mirror",
            };
        }

        private string? StaleReason()
        {
            TimeSpan? age = _sync?.Age();
            // A limit of 0 or less, or no known age, turns the check off. Example: a limit of 30
            // with an age of 45 minutes gives "the mirror is 45 min old (limit 30)"; an age of
            // exactly 30 minutes still counts as fresh.
            if (_cfg.MirrorMaxStalenessMinutes <= 0 || !age.HasValue || age.Value <= TimeSpan.FromMinutes(_cfg.MirrorMaxStalenessMinutes))
            {
                return null;
            }
            return $"the mirror is {age.Value.TotalMinutes:0} min old (limit {_cfg.MirrorMaxStalenessMinutes})";
        }
    }
}
