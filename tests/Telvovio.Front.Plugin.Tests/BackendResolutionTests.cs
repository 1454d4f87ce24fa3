/*
 * Checks that the discount comes from the backend's resolve-discount answer, both when
 * resolverMode=backend and when the local mirror has no usable row, and that turning fallback off
 * or an unreachable or refusing backend leaves the bill without a discount. Each test starts a
 * BackendStand stub, seeds its reservations through /stub/reservations, opens and bills an order
 * through the Stand, then inspects the applied discount, the plugin log and the requests the stub
 * recorded under "resolves".
 */
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Telvovio.Front.Plugin.Tests
{
    /// <summary>Job 3: resolve-discount in backend mode, and as the mirror's fallback.</summary>
    public class BackendResolutionTests
    {
        [Fact]
        public void BackendModeAppliesWhatResolveDiscountAnswers()
        {
            using (var backend = new BackendStand())
            using (var stand = new Stand(backend.Settings("resolverMode=backend")))
            {
                // The stub answers resolve-discount for BR-5 with 20%, so the 900 order is
                // expected to get 900 × 20% = 180.
                backend.Post("/stub/reservations", new { reservationCode = "BR-5", discountEligible = true, discountPercent = 20 });
                var order = stand.Bill(stand.OpenOrder(stand.NewReserve(), "BR-5"));

                Assert.Equal(180m, order.AppliedDiscounts.Single().DiscountSum);
                Assert.True(stand.Logged("(source backend)"));
                // The resolve request must carry the order's pre-discount sum, which is the 900
                // that the 20% was taken from.
                Assert.Equal(900m, (decimal)backend.Kept("resolves").Single()["orderSum"]);
            }
        }

        [Fact]
        public void TheMirrorAsksTheBackendWhenItHoldsNoRowOrIsStale()
        {
            using (var backend = new BackendStand())
            using (var stand = new Stand(backend.Settings("mirror.maxStalenessMinutes=60")))
            {
                // Two codes are seeded: BR-2 has no mirror row at all, and BR-1's reserve does
                // have a mirror row, but that row is stale.
                backend.Post("/stub/reservations", new[]
                {
                    new { reservationCode = "BR-1", discountEligible = true, discountPercent = 20 },
                    new { reservationCode = "BR-2", discountEligible = true, discountPercent = 30 },
                });
                // The seeded reserve's mirror row has 5% and an updatedAt two hours back, which is
                // 120 minutes against the 60-minute limit, so the mirror's own 5% must not be
                // used.
                stand.PutTerms(new { posReserveRef = Stand.SeededRef, discountEligible = true, discountPercent = 5, updatedAt = System.DateTimeOffset.Now.AddHours(-2) });

                // A new reserve has no mirror row, so the backend's 30% for BR-2 applies: 900 ×
                // 30% = 270.
                var noRow = stand.Bill(stand.OpenOrder(stand.NewReserve(), "BR-2"));
                // The seeded reserve falls back on its stale row, so the backend's 20% for BR-1
                // gives 180 rather than 5% (45).
                var stale = stand.Bill(stand.OpenOrder(externalNumber: "BR-1"));

                Assert.Equal(270m, noRow.AppliedDiscounts.Single().DiscountSum);
                Assert.Equal(180m, stale.AppliedDiscounts.Single().DiscountSum);
                Assert.True(stand.Logged("[mirror] the mirror is 120 min old (limit 60) — asking the backend"));
            }
        }

        [Fact]
        public void WithoutFallbackAMissingRowGivesNoDiscount()
        {
            using (var backend = new BackendStand())
            using (var stand = new Stand(backend.Settings("mirror.backendFallback=false")))
            {
                backend.Post("/stub/reservations", new { reservationCode = "BR-1", discountEligible = true, discountPercent = 20 });

                // With mirror.backendFallback=false a reserve missing from the mirror gets no
                // discount, and the stub must have received no resolve call at all.
                Assert.Empty(stand.Bill(stand.OpenOrder(stand.NewReserve(), "BR-1")).AppliedDiscounts);
                Assert.Empty(backend.Kept("resolves"));
            }
        }

        [Fact]
        public void AnUnreachableOrRefusingBackendMeansNoDiscountNeverAFailedSale()
        {
            using (var backend = new BackendStand())
            {
                backend.Post("/stub/reservations", new { reservationCode = "BR-1", discountEligible = true, discountPercent = 20 });
                // The first settings point at a free local port where nothing listens, and the
                // second point at the real stub with a wrong posToken, so one backend cannot be
                // reached and the other refuses.
                foreach (var settings in new[]
                {
                    new[] { "backendBaseUrl=http://127.0.0.1:" + Stand.FreePort(), "posToken=" + BackendStand.Token, "resolverMode=backend" },
                    new[] { "backendBaseUrl=" + backend.Url, "posToken=wrong", "resolverMode=backend" },
                })
                using (var stand = new Stand(settings))
                {
                    var order = stand.Bill(stand.OpenOrder(stand.NewReserve(), "BR-1"));

                    // The order must still reach Bill status, so a backend failure may cost the
                    // discount but never the sale.
                    Assert.Equal(OrderStatus.Bill, order.Status);
                    Assert.Empty(order.AppliedDiscounts);
                }
                // Neither run may leave a resolve on record: the first never reached the stub, and
                // the second was refused.
                Assert.Empty(backend.Kept("resolves"));
            }
        }
    }
}
