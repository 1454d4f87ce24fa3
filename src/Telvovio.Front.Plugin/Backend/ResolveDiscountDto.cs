using System;
using Newtonsoft.Json;

namespace Telvovio.Front.Plugin.Backend
{
    /// <summary>
    /// Lookup shape POSTed to the backend's
    /// /api/v1/integrations/pos/iiko/resolve-discount endpoint.
    /// </summary>
    public sealed class ResolveDiscountRequest
    {
        /// <summary>
        /// No NullValueHandling is set on these fields, so null strings are sent as JSON null
        /// rather than left out.
        /// </summary>
        [JsonProperty("organizationId")]
        public string OrganizationId { get; set; }

        [JsonProperty("terminalGroupId")]
        public string TerminalGroupId { get; set; }

        [JsonProperty("posTableId")]
        public string PosTableId { get; set; }

        /// <summary>
        /// iikoFront's own order GUID. Optional.
        /// </summary>
        [JsonProperty("posOrderId")]
        public string PosOrderId { get; set; }

        /// <summary>
        /// Informational only — iikoFront's externalNumber for the active
        /// order, if any. Useful for cross-checking; never the sole key.
        /// </summary>
        [JsonProperty("externalNumber")]
        public string ExternalNumber { get; set; }

        /// <summary>
        /// DateTimeOffset keeps its offset when serialized, so the backend gets the local time and
        /// its offset together.
        /// </summary>
        [JsonProperty("openedAt")]
        public DateTimeOffset OpenedAt { get; set; }

        /// <summary>
        /// decimal, so money amounts avoid binary floating-point rounding.
        /// </summary>
        [JsonProperty("orderSum")]
        public decimal OrderSum { get; set; }
    }

    /// <summary>
    /// Response envelope. When <see cref="Matched"/> is false, the plugin
    /// applies no discount and proceeds with pay normally.
    /// </summary>
    public sealed class ResolveDiscountResponse
    {
        /// <summary>
        /// Defaults to false when the body has no "matched" field, which takes the no-discount
        /// path.
        /// </summary>
        [JsonProperty("matched")]
        public bool Matched { get; set; }

        [JsonProperty("reservationCode")]
        public string ReservationCode { get; set; }

        /// <summary>
        /// Discount percent 0-100.
        /// </summary>
        [JsonProperty("discountPercent")]
        public int DiscountPercent { get; set; }

        /// <summary>
        /// Absolute discount in the order's currency.
        /// </summary>
        [JsonProperty("discountAmount")]
        public decimal DiscountAmount { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; }

        /// <summary>
        /// Optional name of the discount type configured in iikoFront.
        /// </summary>
        [JsonProperty("discountTypeName")]
        public string DiscountTypeName { get; set; }

        /// <summary>
        /// UUID used to detect duplicate discount writes.
        /// </summary>
        [JsonProperty("idempotencyKey")]
        public string IdempotencyKey { get; set; }
    }
}
