/*
 * Runs the discount flow for one order. It checks that the order came from a reserve it can look
 * up, builds an OrderContext from the order and reserve, and asks the resolver for a decision.
 * When the decision matches, DiscountApplier syncs it, and the order is re-read to report what it
 * actually carries. Applied and AppliedAmount therefore come from that re-read, not from the
 * applier's result. A dry run or an unchanged order that already has the discount still reports
 * Applied true.
 */
using System;
using System.Linq;
using Telvovio.Front.Plugin.Logging;
using Telvovio.Front.Plugin.Resolvers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace Telvovio.Front.Plugin.Discounts
{
    internal sealed class DiscountService
    {
        private readonly IDiscountResolver _resolver;
        private readonly DiscountApplier _applier;
        private readonly IPluginLog _log;

        public DiscountService(IDiscountResolver resolver, DiscountApplier applier, IPluginLog log)
        {
            _resolver = resolver;
            _applier = applier;
            _log = log;
        }

        public DiscountOutcome Apply(string trigger, IOperationService os, IOrder order, ICredentials credentials, bool dryRun)
        {
            if (order == null || !order.ReserveId.HasValue)
            {
                return DiscountOutcome.Skipped("order not opened from a reserve");
            }
            var reserve = os.TryGetReserveById(order.ReserveId.Value);
            if (reserve == null)
            {
                return DiscountOutcome.Skipped("linked reserve not found");
            }

            // PosReserveRef is null when ExternalId is Guid.Empty, the same rule the check payload
            // uses. Only the first table's id is passed. OrderSum uses FullSum, whereas the check
            // push uses ResultSum.
            var ctx = new OrderContext
            {
                PosOrderId = order.Id.ToString(),
                ExternalNumber = order.ExternalNumber,
                PosReserveRef = reserve.ExternalId != Guid.Empty ? reserve.ExternalId.ToString() : null,
                PosTableId = order.Tables?.FirstOrDefault()?.Id.ToString(),
                OrderSum = order.FullSum,
                OpenedAt = new DateTimeOffset(order.OpenTime),
            };

            var decision = _resolver.Resolve(ctx);
            if (!decision.Matched)
            {
                // An unmatched outcome reports the order's raw ExternalNumber as its reservation
                // code.
                return new DiscountOutcome { Matched = false, Applied = false, Source = decision.Source, Reason = decision.Reason, ReservationCode = ctx.ExternalNumber };
            }

            var result = _applier.Sync(trigger, os, order, decision, credentials, dryRun);

            decimal applied = 0m;
            bool present = false;
            // A failed re-read is only logged. The outcome then reports Applied false with
            // AppliedAmount 0, even if Sync changed the order.
            try
            {
                string typeName = _applier.TypeNameFor(decision);
                // The order is fetched again by id so the result reflects its state after Sync,
                // not the copy passed in.
                var fresh = os.GetOrderById(order.Id);
                var cur = fresh?.AppliedDiscounts?.FirstOrDefault(a =>
                    a.Discount?.DiscountType != null && string.Equals(a.Discount.DiscountType.Name, typeName, StringComparison.OrdinalIgnoreCase));
                if (cur != null)
                {
                    present = true;
                    applied = cur.DiscountSum;
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"[{trigger}] could not re-read order {order.Id} after apply: {ex.Message}");
            }

            return new DiscountOutcome
            {
                Matched = true,
                Applied = present,
                DryRun = result.DryRun,
                TypeFound = result.TypeFound,
                Source = decision.Source,
                DiscountPercent = decision.DiscountPercent,
                DiscountAmount = decision.DiscountAmount,
                AppliedAmount = applied,
                ReservationCode = decision.ReservationCode,
                Reason = result.Note,
            };
        }
    }
}
