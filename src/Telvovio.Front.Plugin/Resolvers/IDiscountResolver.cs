using System;
using Telvovio.Front.Plugin.Discounts;

namespace Telvovio.Front.Plugin.Resolvers
{
    /// <summary>Decides the reservation discount for an order opened from a reserve.</summary>
    internal interface IDiscountResolver
    {
        /// <summary>
        /// Both resolvers here report no match as DiscountDecision.None with a reason, never as
        /// null.
        /// </summary>
        DiscountDecision Resolve(OrderContext ctx);
    }

    /// <summary>What a resolver knows of the order.</summary>
    internal sealed class OrderContext
    {
        public string PosOrderId { get; set; }
        public string? ExternalNumber { get; set; }
        /// <summary>The reserve's ExternalId, or null when it has none.</summary>
        public string? PosReserveRef { get; set; }
        public string? PosTableId { get; set; }
        /// <summary>
        /// The mirror derives its discount amount from this sum, and the backend receives it.
        /// </summary>
        public decimal OrderSum { get; set; }
        public DateTimeOffset OpenedAt { get; set; }
    }
}
