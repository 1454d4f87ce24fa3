using System;
using Newtonsoft.Json;

namespace Telvovio.Front.Plugin.Reservations
{
    /// <summary>
    /// One row of the terms mirror, as the backend sends it.
    ///
    /// This is not the backend's reservation model and does not try to be. It carries
    /// just enough to answer one question at the till — "is this reservation valid
    /// there, right now, and is it for this order" — without the plugin ever holding
    /// guest PII. The backend originates these rows; this plugin stores and applies
    /// them verbatim, so the two sides must agree on field names and on <see cref="Revision"/>'s
    /// meaning.
    /// </summary>
    public sealed class ReservationTerms
    {
        /// Reserve reference, normally a GUID. Case-insensitive GUID text;
        /// <see cref="NormalizeRef"/> is the one place that decides equality.
        [JsonProperty("posReserveRef")]
        public string PosReserveRef { get; set; }

        /// The guest-facing reservation code. Optional.
        [JsonProperty("reservationCode")]
        public string ReservationCode { get; set; }

        /// Backend reservation status at the last sync. Informational only — the
        /// decision is <see cref="DiscountEligible"/>, which the backend computes.
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("discountEligible")]
        public bool DiscountEligible { get; set; }

        [JsonProperty("discountPercent")]
        public int DiscountPercent { get; set; }

        /// Optional max discount in currency. Null/0 = no explicit cap beyond the
        /// percent — and a terms document must never be the thing that manufactures a
        /// 0-₽ cap, so an absent figure means uncapped, not free.
        [JsonProperty("discountCapAmount")]
        public decimal? DiscountCapAmount { get; set; }

        /// Display only — nothing in the apply path may depend on a name being present.
        [JsonProperty("discountTypeName")]
        public string DiscountTypeName { get; set; }

        /// The reservation's own discount period.
        [JsonProperty("validFrom")]
        public DateTimeOffset? ValidFrom { get; set; }

        [JsonProperty("validTo")]
        public DateTimeOffset? ValidTo { get; set; }

        /// Monotonic sync cursor, advanced by the backend only when this row changes.
        /// The plugin never invents one: a row without a revision cannot be ordered.
        [JsonProperty("revision")]
        public long Revision { get; set; }

        [JsonProperty("updatedAt")]
        public DateTimeOffset? UpdatedAt { get; set; }

        // --- derived -------------------------------------------------------------

        /// Normalised reference text, or null when the reference is missing or an empty GUID.
        /// Lower-case 32-hex so a front that renders the same reserve ref in upper case
        /// — or in hyphenated .NET `ToString()` form — still matches.
        [JsonIgnore]
        public string RefKey => NormalizeRef(PosReserveRef);

        /// Normalised reservation code, or null when unset.
        [JsonIgnore]
        public string CodeKey => NormalizeCode(ReservationCode);

        /// True when these terms are applicable at <paramref name="now"/>: explicitly
        /// discount-eligible, carrying a real percentage, and inside the validity
        /// window widened by <paramref name="grace"/>. Deliberately does not check
        /// <see cref="Status"/> — the backend already decided. <paramref name="reason"/>
        /// is populated only when the answer is false, for the log and the status page.
        public bool IsApplicableAt(DateTimeOffset now, TimeSpan grace, out string reason)
        {
            // The order of the checks decides which reason is reported: eligibility first, then
            // percent, then the validity window.
            if (!DiscountEligible)
            {
                reason = "reservation is not discount-eligible" +
                         (string.IsNullOrEmpty(Status) ? "" : $" (status {Status})");
                return false;
            }
            if (DiscountPercent <= 0)
            {
                reason = "reservation carries no discount";
                return false;
            }
            // Grace widens both ends of the window, and a missing bound leaves that side open.
            // With ValidTo at 18:00 and a 15-minute grace period, terms apply up to and including
            // 18:15, because the comparison is strict.
            if (ValidFrom.HasValue && now < ValidFrom.Value - grace)
            {
                reason = $"too early: discount window opens {ValidFrom.Value:O}";
                return false;
            }
            if (ValidTo.HasValue && now > ValidTo.Value + grace)
            {
                reason = $"expired: discount window closed {ValidTo.Value:O}";
                return false;
            }
            reason = null;
            return true;
        }

        /// The discount in currency for an order sum: percent of the sum, rounded to two
        /// decimals, then bounded by the optional cap. Zero for a non-positive sum.
        public decimal AmountFor(decimal orderSum)
        {
            if (orderSum <= 0 || DiscountPercent <= 0) return 0m;
            // Percent of the sum, with midpoints rounded away from zero. 999.90 at 10% gives
            // 99.99, and 0.25 at 10% gives 0.025, which rounds to 0.03.
            decimal amount = Math.Round(orderSum * DiscountPercent / 100m, 2, MidpointRounding.AwayFromZero);
            // A null, zero or negative cap is ignored. 185.18 with a cap of 100 becomes 100.
            if (DiscountCapAmount.HasValue && DiscountCapAmount.Value > 0 && amount > DiscountCapAmount.Value)
                amount = DiscountCapAmount.Value;
            return amount;
        }

        /// Canonical form of a PosReserveRef, or null when it is blank or an empty GUID.
        /// Shared with <see cref="ReservationStore"/> so version retention and lookup
        /// key on the same string.
        public static string NormalizeRef(string reserveRef)
        {
            if (string.IsNullOrWhiteSpace(reserveRef)) return null;
            var trimmed = reserveRef.Trim();
            // The "N" format is 32 lower-case hex digits with no separators, so the same GUID
            // written in upper case, with hyphens or in braces maps to one key.
            if (Guid.TryParse(trimmed, out var g))
            {
                // Guid.Empty is "no reference", not a reference.
                return g == Guid.Empty ? null : g.ToString("N");
            }
            // Not a GUID: keep it, but canonicalise case.
            return trimmed.ToLowerInvariant();
        }

        public static string NormalizeCode(string code)
        {
            // A blank code becomes null. Any other code is trimmed and upper-cased, so "ab12 " and
            // "AB12" compare equal.
            return string.IsNullOrWhiteSpace(code) ? null : code.Trim().ToUpperInvariant();
        }
    }
}
