/*
 * Defines the JSON body pushed for one closed check and its payment lines, using Newtonsoft.Json
 * property names. Fields marked NullValueHandling.Ignore are left out of the JSON when null.
 * ExternalRef and TypeName are written even when null, and Payments starts as an empty list, so it
 * is written as [] when nothing is added.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telvovio.Front.Plugin.Checks
{
    /// <summary>
    /// Body of the closed-check push.
    /// Exactly one of posReserveRef (reserve ExternalId) / reservationCode is sent (the other null);
    /// null optional fields are omitted.
    /// </summary>
    public sealed class CheckPayload
    {
        [JsonProperty("posReserveRef", NullValueHandling = NullValueHandling.Ignore)]
        public string? PosReserveRef { get; set; }

        [JsonProperty("reservationCode", NullValueHandling = NullValueHandling.Ignore)]
        public string? ReservationCode { get; set; }

        [JsonProperty("amount")]
        public decimal Amount { get; set; }

        [JsonProperty("externalRef")]
        public string? ExternalRef { get; set; }

        /// <summary>
        /// CheckPushService fills this with the close date only, as "yyyy-MM-dd". It is null, and
        /// so omitted, when the order has no close time.
        /// </summary>
        [JsonProperty("occurredOn", NullValueHandling = NullValueHandling.Ignore)]
        public string? OccurredOn { get; set; }

        [JsonProperty("payments")]
        public List<CheckPaymentLine> Payments { get; set; } = new List<CheckPaymentLine>();
    }

    public sealed class CheckPaymentLine
    {
        [JsonProperty("amount")]
        public decimal Amount { get; set; }

        [JsonProperty("typeName")]
        public string TypeName { get; set; }

        /// <summary>
        /// Holds the payment type's Kind enum value as text.
        /// </summary>
        [JsonProperty("kind", NullValueHandling = NullValueHandling.Ignore)]
        public string? Kind { get; set; }
    }
}
