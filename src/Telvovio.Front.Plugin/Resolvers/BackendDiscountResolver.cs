/*
 * Sends the order's id, external number, table, sum and open time to the backend's
 * resolve-discount route. A matched answer becomes a decision tagged "backend" that keeps the
 * backend's idempotency key. With no backend client, it answers no discount.
 */
using Telvovio.Front.Plugin.Backend;
using Telvovio.Front.Plugin.Discounts;

namespace Telvovio.Front.Plugin.Resolvers
{
    /// <summary>resolverMode=backend, and the mirror's fallback: asks the backend's resolve-discount route.</summary>
    internal sealed class BackendDiscountResolver : IDiscountResolver
    {
        private readonly BackendClient _backend;

        public BackendDiscountResolver(BackendClient backend)
        {
            _backend = backend;
        }

        public DiscountDecision Resolve(OrderContext ctx)
        {
            // FrontPlugin builds this resolver with a null client when resolverMode is backend but
            // no backend is configured.
            if (_backend == null)
            {
                return DiscountDecision.None("no backend configured (backendBaseUrl + posToken)");
            }
            // PosReserveRef is not part of the request.
            var response = _backend.ResolveDiscount(new ResolveDiscountRequest
            {
                PosOrderId = ctx.PosOrderId,
                ExternalNumber = ctx.ExternalNumber,
                PosTableId = ctx.PosTableId,
                OrderSum = ctx.OrderSum,
                OpenedAt = ctx.OpenedAt,
            });
            if (!response.Matched)
            {
                return DiscountDecision.None("backend: no discount for this order");
            }
            // Percent and amount are taken as the backend gave them; nothing is recomputed from
            // OrderSum here.
            return new DiscountDecision
            {
                Matched = true,
                DiscountPercent = response.DiscountPercent,
                DiscountAmount = response.DiscountAmount,
                ReservationCode = response.ReservationCode,
                DiscountTypeName = response.DiscountTypeName,
                IdempotencyKey = response.IdempotencyKey,
                Source = "backend",
            };
        }
    }
}
