/*
 * Puts a resolved reservation discount onto a Front API order, matching the discount type by name.
 * Sync takes the first active, non-deleted type whose name matches TypeNameFor and whose
 * flexible-sum flag fits the configured apply mode. In percent mode the type is added once if it
 * is absent. In flexible-sum mode an existing amount is compared with the target and, when
 * different, replaced by deleting and re-adding it. Dry runs log and return the intended change
 * without calling the order-changing operations.
 */
using System;
using System.Linq;
using Telvovio.Front.Plugin.Config;
using Telvovio.Front.Plugin.Logging;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Extensions;

namespace Telvovio.Front.Plugin.Discounts
{
    internal sealed class DiscountApplier
    {
        /// <summary>
        /// Amounts that differ by less than 0.01 count as equal. For example, a target of 500
        /// against a current 500.004 is "already correct", while 499.98 is replaced.
        /// </summary>
        private static readonly decimal Epsilon = 0.01m;

        private readonly PluginConfig _cfg;
        private readonly IPluginLog _log;

        public DiscountApplier(PluginConfig cfg, IPluginLog log)
        {
            _cfg = cfg;
            _log = log;
        }

        /// <summary>
        /// The decision's own type name, trimmed, wins when it is not blank. Otherwise the
        /// configured name is used. DiscountService calls this too, to find the same applied
        /// discount after Sync.
        /// </summary>
        public string TypeNameFor(DiscountDecision decision)
        {
            if (!string.IsNullOrWhiteSpace(decision?.DiscountTypeName))
            {
                return decision!.DiscountTypeName!.Trim();
            }
            return _cfg.DiscountTypeName;
        }

        public ApplyResult Sync(string trigger, IOperationService os, IOrder order, DiscountDecision decision, ICredentials credentials, bool dryRun)
        {
            // Percent mode (config applyMode=percent): flexible = false.
            bool flexible = !string.Equals(_cfg.ApplyMode, "percent", StringComparison.OrdinalIgnoreCase);
            string typeName = TypeNameFor(decision);
            // Any applyMode other than "percent", including the default "flexibleSum", requires
            // DiscountByFlexibleSum to be true. A type whose flag differs from the mode is treated
            // as not found.
            var type = os.GetDiscountTypes()
                .FirstOrDefault(t => !t.Deleted && t.IsActive && string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase)
                                     && (flexible ? t.DiscountByFlexibleSum : !t.DiscountByFlexibleSum));
            if (type == null)
            {
                _log.Warn($"[{trigger}] discount type '{typeName}' (flexibleSum={flexible}) not found/active in iikoOffice — nothing applied");
                return new ApplyResult { TypeFound = false, Changed = false, DryRun = dryRun, Note = "discount type not found/active" };
            }

            // Applied discounts are matched by DiscountType.Name.
            var existing = order.AppliedDiscounts?.FirstOrDefault(a =>
                a.Discount?.DiscountType != null && string.Equals(a.Discount.DiscountType.Name, type.Name, StringComparison.OrdinalIgnoreCase));

            // Percent mode checks only whether the discount is present. The percent itself is
            // never compared or passed; it appears only in the log.
            if (!flexible)
            {
                if (existing != null)
                {
                    return new ApplyResult { TypeFound = true, Changed = false, DryRun = dryRun, Note = "already applied (percent)" };
                }
                if (dryRun)
                {
                    _log.Info($"[{trigger}][dryRun] would apply {decision.DiscountPercent}% '{type.Name}' to order {order.Number}");
                    return new ApplyResult { TypeFound = true, Changed = false, DryRun = true, Note = "dryRun (percent)" };
                }
                os.AddDiscount(type, order, credentials);
                _log.Info($"[{trigger}] applied {decision.DiscountPercent}% '{type.Name}' to order {order.Number} (source {decision.Source})");
                return new ApplyResult { TypeFound = true, Changed = true, DryRun = false, Note = "applied (percent)" };
            }

            // Flexible-sum mode: sync the fixed amount to the target.
            decimal target = decision.DiscountAmount;
            // With no existing discount the current amount is 0, which is what PreviousAmount then
            // reports.
            decimal current = existing?.DiscountSum ?? 0m;
            if (existing != null && Math.Abs(current - target) < Epsilon)
            {
                return new ApplyResult { TypeFound = true, Changed = false, DryRun = dryRun, TargetAmount = target, PreviousAmount = current, Note = "already correct" };
            }
            if (dryRun)
            {
                _log.Info($"[{trigger}][dryRun] would set {target:0.00}₽ '{type.Name}' on order {order.Number} (was {current:0.00}₽, source {decision.Source})");
                return new ApplyResult { TypeFound = true, Changed = false, DryRun = true, TargetAmount = target, PreviousAmount = current, Note = "dryRun (flexibleSum)" };
            }

            // The existing entry is deleted before the new amount is added, so the order is not
            // left holding the old amount beside the new one.
            if (existing != null)
            {
                os.DeleteDiscount(existing.Discount, order, credentials);
            }
            os.AddFlexibleSumDiscount(target, type, order, credentials);
            _log.Info($"[{trigger}] {(existing != null ? "updated" : "applied")} {target:0.00}₽ '{type.Name}' on order {order.Number} (source {decision.Source})");
            return new ApplyResult { TypeFound = true, Changed = true, DryRun = false, TargetAmount = target, PreviousAmount = current, Note = existing != null ? "updated" : "applied" };
        }
    }
}
