/*
 * Checks the reservation discount on the cashier's bill: terms are placed into the mirror with
 * PutTerms, an order is opened on a reserve, and Bill or /order/apply-discount applies whatever
 * the terms give. The orders used here total 900, so a 10% term gives 90 and a 15% term gives 135.
 * The tests cover lookup by reserve ref or by the order's external number, the cap, eligibility,
 * the validity window and its grace, repeated applies in flexible-sum mode, percent mode, dry run,
 * a missing discount type and walk-in orders.
 */
using System;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Telvovio.Front.Plugin.Tests
{
    /// <summary>Job 2: the reservation discount on the cashier's bill of an order opened from a reserve.</summary>
    public class DiscountTests
    {
        /// <summary>
        /// Builds mirror terms keyed only by reservation code, so a lookup has to go through the
        /// order's external number; percent defaults to 10, and validTo and the cap are left null
        /// unless given.
        /// </summary>
        private static object Terms(string code, int percent = 10, bool eligible = true, DateTimeOffset? validTo = null, decimal? cap = null)
        {
            return new { reservationCode = code, discountEligible = eligible, discountPercent = percent, validTo, discountCapAmount = cap };
        }

        [Fact]
        public void CashiersBillGetsTheMirrorsDiscount()
        {
            using (var stand = new Stand())
            {
                stand.PutTerms(new { posReserveRef = Stand.SeededRef, discountEligible = true, discountPercent = 15 });
                var order = stand.Bill(stand.OpenOrder());

                Assert.Equal(OrderStatus.Bill, order.Status);
                // 15% of the 900 order is 135, so ResultSum is 900 − 135 = 765.
                Assert.Equal(135m, order.AppliedDiscounts.Single().DiscountSum);
                Assert.Equal(765m, order.ResultSum);
            }
        }

        [Fact]
        public void WithoutAReserveRefTheOrdersExternalNumberFindsTheTermsAndTheCapHolds()
        {
            using (var stand = new Stand())
            {
                stand.PutTerms(Terms("BR-7", 20, cap: 50m));
                // The external number " br-7" has a leading space and is lower case, yet it still
                // finds the terms stored as "BR-7"; 20% of 900 would be 180, but the 50 cap holds.
                var order = stand.Bill(stand.OpenOrder(stand.NewReserve(), " br-7"));

                Assert.Equal(50m, order.AppliedDiscounts.Single().DiscountSum);
            }
        }

        [Fact]
        public void EligibilityAndTheWindowWithItsGraceDecide()
        {
            using (var stand = new Stand())
            {
                // LATE's window closed 40 minutes ago and GRACE's closed 20 minutes ago, which
                // puts GRACE inside the grace and LATE outside it; NO-PERCENT is eligible but has
                // 0%.
                stand.PutTerms(Terms("LATE", validTo: DateTimeOffset.Now.AddMinutes(-40)), Terms("GRACE", validTo: DateTimeOffset.Now.AddMinutes(-20)),
                               Terms("NOT-ELIGIBLE", eligible: false), Terms("NO-PERCENT", 0));

                var discounts = new[] { "LATE", "GRACE", "NOT-ELIGIBLE", "NO-PERCENT" }
                    .Select(code => stand.Bill(stand.OpenOrder(stand.NewReserve(), code)).AppliedDiscounts.Sum(d => d.DiscountSum));

                // Only GRACE gets 10% of 900 = 90; the other three sum to zero applied discount.
                Assert.Equal(new[] { 0m, 90m, 0m, 0m }, discounts);
                Assert.True(stand.Logged("expired: discount window closed"));
                Assert.True(stand.Logged("reservation is not discount-eligible"));
            }
        }

        [Fact]
        public void FlexibleSumSetsThenUpdatesThenKeepsTheAmount()
        {
            using (var stand = new Stand())
            {
                stand.PutTerms(new { posReserveRef = Stand.SeededRef, discountEligible = true, discountPercent = 10 });
                string id = stand.OpenOrder();
                // The first apply sets 10% of 900 = 90 and reports "applied".
                Assert.Equal("applied", (string)stand.Post("/order/apply-discount", new { orderId = id })["outcome"]["reason"]);
                stand.Post("/order/items", new { orderId = id, items = new[] { new { productId = Stand.Borscht } } });
                // Adding a Borscht raises the sum, so the second apply changes the existing amount
                // and reports "updated" instead of adding a second discount.
                Assert.Equal("updated", (string)stand.Post("/order/apply-discount", new { orderId = id })["outcome"]["reason"]);

                var order = stand.Bill(id);
                // 135 is 10% of 1350, which shows the added item took the sum from 900 to 1350 and
                // the amount followed it.
                Assert.Equal(135m, order.AppliedDiscounts.Single().DiscountSum);
                // A further apply with nothing changed reports "already correct".
                Assert.Equal("already correct", (string)stand.Post("/order/apply-discount", new { orderId = id, dryRun = false })["outcome"]["reason"]);
            }
        }

        [Fact]
        public void PercentModeAddsThePercentTypeOnce()
        {
            using (var stand = new Stand("applyMode=percent"))
            {
                stand.PutTerms(new { posReserveRef = Stand.SeededRef, discountEligible = true, discountPercent = 15 });
                string id = stand.OpenOrder();
                // In percent mode the discount is added as the percent type, reported as "applied
                // (percent)", and the bill still carries a single discount.
                Assert.Equal("applied (percent)", (string)stand.Post("/order/apply-discount", new { orderId = id })["outcome"]["reason"]);

                var order = stand.Bill(id);
                Assert.Equal(90m, order.AppliedDiscounts.Single().DiscountSum);
                Assert.True(stand.Logged("applied 15% 'Скидка Брони'"));
            }
        }

        [Fact]
        public void DryRunOnlyLogs()
        {
            using (var stand = new Stand("dryRun=true"))
            {
                stand.PutTerms(new { posReserveRef = Stand.SeededRef, discountEligible = true, discountPercent = 10 });
                var order = stand.Bill(stand.OpenOrder());

                Assert.Empty(order.AppliedDiscounts);
                // Dry run logs the amount it would set, 10% of 900 = 90.00₽, but leaves the order
                // without a discount.
                Assert.True(stand.Logged("[bill][dryRun] would set 90.00₽ 'Скидка Брони'"));
            }
        }

        [Fact]
        public void AMissingDiscountTypeAppliesNothing()
        {
            // Pointing discountTypeName at a type that cannot be found means nothing is applied
            // and a warning names the type.
            using (var stand = new Stand("discountTypeName=Скидка Гостя"))
            {
                stand.PutTerms(new { posReserveRef = Stand.SeededRef, discountEligible = true, discountPercent = 10 });
                var order = stand.Bill(stand.OpenOrder());

                Assert.Empty(order.AppliedDiscounts);
                Assert.True(stand.Logged("discount type 'Скидка Гостя' (flexibleSum=True) not found/active"));
            }
        }

        [Fact]
        public void AWalkInOrderIsSkipped()
        {
            using (var stand = new Stand())
            {
                stand.PutTerms(Terms("WALK-1"));
                // A walk-in order carries the external number WALK-1, which matches terms in the
                // mirror, but it was not opened from a reserve, so no discount applies.
                string id = (string)stand.Post("/order/walkin", new { tableNumber = 3, externalNumber = "WALK-1" })["id"];
                stand.Post("/order/items", new { orderId = id, items = new[] { new { productId = Stand.Borscht } } });

                Assert.Empty(stand.Bill(id).AppliedDiscounts);
                Assert.True(stand.Logged("no reservation discount (order not opened from a reserve)"));
            }
        }
    }
}
