/*
 * Carries data along the discount path. The resolver returns a DiscountDecision, DiscountApplier
 * turns it into an ApplyResult, and DiscountService combines both into the DiscountOutcome it
 * hands back.
 */
namespace Telvovio.Front.Plugin.Discounts
{
    public sealed class DiscountDecision
    {
        public bool Matched { get; set; }
        public int DiscountPercent { get; set; }
        /// <summary>
        /// This is the target DiscountApplier syncs in flexible-sum mode. DiscountPercent is only
        /// logged there.
        /// </summary>
        public decimal DiscountAmount { get; set; }
        public string? ReservationCode { get; set; }
        /// <summary>
        /// When not blank, this replaces the configured discount type name.
        /// </summary>
        public string? DiscountTypeName { get; set; }
        public string? IdempotencyKey { get; set; }

        public string? Source { get; set; }

        public string? Reason { get; set; }

        public static DiscountDecision None(string? reason = null) => new DiscountDecision { Matched = false, Source = "none", Reason = reason };
    }

    public sealed class ApplyResult
    {
        public bool TypeFound { get; set; }
        public bool Changed { get; set; }
        public bool DryRun { get; set; }
        /// <summary>
        /// Both stay 0 in percent mode and when no discount type is found.
        /// </summary>
        public decimal TargetAmount { get; set; }
        public decimal PreviousAmount { get; set; }
        public string? Note { get; set; }
    }

    public sealed class DiscountOutcome
    {
        public bool Matched { get; set; }
        /// <summary>
        /// DiscountService sets this from a re-read of the order. It means the discount is present,
        /// not that this call changed anything.
        /// </summary>
        public bool Applied { get; set; }
        public bool DryRun { get; set; }
        public bool TypeFound { get; set; }
        public string? Source { get; set; }
        public int DiscountPercent { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal AppliedAmount { get; set; }
        public string? ReservationCode { get; set; }
        public string? Reason { get; set; }

        public static DiscountOutcome Skipped(string reason) => new DiscountOutcome { Matched = false, Applied = false, Source = "none", Reason = reason };
    }
}
