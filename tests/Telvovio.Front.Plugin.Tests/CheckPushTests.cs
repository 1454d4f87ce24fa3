/*
 * Exercises closed-check export: paying an order opened from a reserve pushes one check to the
 * backend, and /checks/sweep, /checks/flush and /checks/status are driven to observe that check
 * through its pending, sent and dead states. Delivery is watched through the stub's "checks"
 * records and the counts that the plugin returns, and one test drops a file into the spool's
 * pending folder by hand. The tests cover a rejected check, an undelivered check that is retried
 * once the stub starts, orders the close event missed, and the routes' error when no backend is
 * configured.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Telvovio.Front.Plugin.Tests
{
    /// <summary>Job 5: closed-check export, and the check-push automation routes (job 14).</summary>
    public class CheckPushTests
    {
        /// <summary>
        /// Closes an order by cashier payment with the "Card" payment kind; this is the event that
        /// triggers the push.
        /// </summary>
        private static void Pay(Stand stand, string id) => stand.Front.CashierPay(Guid.Parse(id), "Card");

        [Fact]
        public void AClosedOrderFromAReserveIsExportedOnce()
        {
            using (var backend = new BackendStand())
            using (var stand = new Stand(backend.Settings()))
            {
                string id = stand.OpenOrder();
                Pay(stand, id);
                // The push runs asynchronously after payment, so the test polls until the stub has
                // kept one check.
                Stand.Eventually(() => backend.Kept("checks").Count == 1);

                var check = backend.Kept("checks").Single();
                Assert.Equal(Stand.SeededRef, (string)check["posReserveRef"]);
                Assert.Equal(id, (string)check["externalRef"]);
                Assert.Equal(900m, (decimal)check["amount"]);
                // The check lists the payment under the name "Карта", not under the "Card" kind
                // used to pay.
                Assert.Equal("Карта", (string)check["payments"][0]["typeName"]);

                // A sweep after the push must add nothing and status must count the check as sent,
                // so an order that was already exported is not spooled a second time.
                Assert.Equal(0, (int)stand.Post("/checks/sweep")["added"]);
                Assert.Equal(1, (int)stand.Get("/checks/status")["status"]["sent"]);
                Assert.Single(backend.Kept("checks"));
            }
        }

        [Fact]
        public void ACheckTheBackendRejectsIsDeadLettered()
        {
            using (var backend = new BackendStand())
            using (var stand = new Stand(backend.Settings()))
            {
                // A hand-written pending file with amount 0 stands for a check the backend
                // rejects.
                File.WriteAllText(Path.Combine(stand.Dir, "checks", "pending", "old.json"), "{\"posReserveRef\":\"" + Stand.SeededRef + "\",\"amount\":0}");
                var flushed = stand.Post("/checks/flush");

                // The flush sends nothing, and the rejected check leaves pending and is counted as
                // dead instead of being retried.
                Assert.Equal(0, (int)flushed["sent"]);
                Assert.Equal(1, (int)flushed["status"]["dead"]);
                Assert.Equal(0, (int)flushed["status"]["pending"]);
            }
        }

        [Fact]
        public void AnUndeliveredCheckStaysPendingAndIsRetried()
        {
            // With start:false the stub does not listen at first, so the first push fails and the
            // check stays in the pending spool.
            using (var backend = new BackendStand(start: false))
            using (var stand = new Stand(backend.Settings()))
            {
                Pay(stand, stand.OpenOrder());
                Stand.Eventually(() => stand.Logged("check push failed (will retry)"));
                Assert.Equal(1, (int)stand.Get("/checks/status")["status"]["pending"]);

                // Once the server starts, a manual flush must deliver the held check exactly once.
                backend.Server.Start();
                Assert.Equal(1, (int)stand.Post("/checks/flush")["sent"]);
                Assert.Single(backend.Kept("checks"));
            }
        }

        [Fact]
        public void TheSweepSpoolsClosedOrdersTheEventMissedAndSkipsUnlinkedOnes()
        {
            using (var backend = new BackendStand())
            using (var stand = new Stand(backend.Settings()))
            {
                string linked = stand.OpenOrder();
                string noLink = stand.OpenOrder(stand.NewReserve());
                // borscht: 0 opens an order on a reserve with code BR-9 but without that item, so
                // its sum is zero.
                string zeroSum = stand.OpenOrder(stand.NewReserve(), "BR-9", borscht: 0);
                string walkIn = (string)stand.Post("/order/walkin", new { tableNumber = 3, externalNumber = "BR-8" })["id"];
                stand.Post("/order/items", new { orderId = walkIn, items = new[] { new { productId = Stand.Borscht } } });
                // The four orders are paid inside Reload, so the plugin's close event does not see
                // them and only the sweep can find them.
                stand.Reload(() => new[] { linked, noLink, zeroSum, walkIn }.ToList().ForEach(id => Pay(stand, id)));

                // Of the four, only the order on the seeded reserve is spooled; the order with no
                // reserve link, the zero-sum order and the walk-in are not.
                Assert.Equal(1, (int)stand.Post("/checks/sweep")["added"]);
                Stand.Eventually(() => backend.Kept("checks").Count == 1);
                Assert.Equal(linked, (string)backend.Kept("checks").Single()["externalRef"]);
                Assert.True(stand.Logged("has no Брони link (no reserve ExternalId, no ExternalNumber) — skipped"));
            }
        }

        [Fact]
        public void TheCheckRoutesSayCheckPushIsNotRunningWithoutABackend()
        {
            using (var stand = new Stand())
            {
                // Without a backend, check push is not running, and all three routes answer with
                // an error instead of results.
                foreach (var answer in new[] { stand.Get("/checks/status"), stand.Post("/checks/sweep"), stand.Post("/checks/flush") })
                {
                    Assert.StartsWith("check push is not running", (string)answer["error"]);
                }
            }
        }
    }
}
