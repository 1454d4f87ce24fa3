/*
 * Exercises the plugin's loopback automation server over HTTP through a Stand, which is built from
 * setting strings such as automation.token=s3cret. For the reservation mirror it also uses a
 * BackendStand, whose settings the Stand takes. The tests read the routes' JSON answers and check
 * them against the front's own orders through stand.Order. They cover the token and error
 * statuses, the listen host, the reserve and order routes, discounts with and without dry run, the
 * unlicensed bill and pay, cleanup, a whole CJM run and the mirror routes.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Telvovio.Front.Plugin.Tests
{
    /// <summary>Jobs 8 to 13 and 15: the loopback automation server.</summary>
    public class AutomationTests
    {
        [Fact]
        public void ReadRoutesAnswerFromTheFront()
        {
            using (var stand = new Stand())
            {
                string id = stand.OpenOrder();

                Assert.True((bool)stand.Get("/health")["ok"]);
                var catalog = stand.Get("/catalog");
                Assert.Equal(3, catalog["sections"][0]["tables"].Count());
                Assert.Equal(2, catalog["discountTypes"].Count(t => (string)t["name"] == "Скидка Брони"));
                // The reserve names the opened order and the order names the seeded reserve, so
                // opening on a reserve binds them both ways.
                Assert.Equal(id, (string)stand.Get("/reserves").Single()["orderId"]);
                Assert.Equal(Stand.SeededReserve, (string)stand.Get("/orders").Single()["reserveId"]);
                Assert.Equal(900m, (decimal)stand.Get("/order/state?orderId=" + id)["fullSum"]);

                // No token: a browser page's request (it carries an Origin header) changes nothing.
                Assert.Equal(403, Http.Send(stand.Url + "/reserve", HttpMethod.Post, new { tableNumber = 2 }, origin: "http://page.example").status);
                // Still one reserve: the refused POST created none.
                Assert.Single(stand.Get("/reserves"));
            }
        }

        [Fact]
        public void TokenNoRouteBadRequestAndFailureAnswers()
        {
            using (var stand = new Stand("automation.token=s3cret"))
            {
                Func<string, HttpMethod, object, string, int> status = (path, method, body, token) => Http.Send(stand.Url + path, method, body, automationToken: token).status;

                // With a token set, /health too answers 401 unless the exact token is sent.
                Assert.Equal(401, status("/health", HttpMethod.Get, null, null));
                Assert.Equal(401, status("/health", HttpMethod.Get, null, "guess"));
                Assert.Equal(200, status("/health", HttpMethod.Get, null, "s3cret"));
                // Only with the right token do the other statuses show: 404 for an unknown route,
                // 400 for a well-formed id of no order and for a body that is not JSON.
                Assert.Equal(404, status("/nowhere", HttpMethod.Get, null, "s3cret"));
                Assert.Equal(400, status("/order/state?orderId=" + Guid.NewGuid(), HttpMethod.Get, null, "s3cret"));
                Assert.Equal(400, status("/order/open", HttpMethod.Post, "{not json", "s3cret"));
                string id = (string)Http.Send(stand.Url + "/order/open", HttpMethod.Post, new { reserveId = Stand.SeededReserve }, automationToken: "s3cret").body["id"];
                // A payment kind that names no PaymentTypeKind is expected to give 500, not 400
                // like the bad requests above.
                Assert.Equal(500, status("/order/pay", HttpMethod.Post, new { orderId = id, paymentKind = "Bitcoin" }, "s3cret"));
            }
        }

        [Fact]
        public void ANonLoopbackHostIsForcedToLoopback()
        {
            int port = Stand.FreePort();
            using (var stand = new Stand($"automation.listenPrefix=http://0.0.0.0:{port}/"))
            {
                Assert.True(stand.Logged("configured host 0.0.0.0 is not loopback — forcing 127.0.0.1"));
                Assert.Equal(200, Http.Send($"http://127.0.0.1:{port}/health", HttpMethod.Get).status);
            }
        }

        [Fact]
        public void ReserveOpenItemsExternalNumberAndWalkIn()
        {
            // PIN 1234 is expected to belong to a catalogue user; AWrongAutomationPinIsRefused
            // shows that an unknown PIN turns the same POST into a 400.
            using (var stand = new Stand("automation.pin=1234"))
            {
                var reserve = stand.Post("/reserve", new { tableNumber = 2, comment = "E2E", guestsCount = 3 });
                Assert.Equal("New", (string)reserve["status"]);
                Assert.Equal("E2E", (string)reserve["comment"]);

                // The order is opened with the reserve answer's reserveId field, while the order's
                // reserveId must equal the reserve's id field, so the two fields differ.
                var opened = stand.Post("/order/open", new { reserveId = (string)reserve["reserveId"], externalNumber = "E2E-1" });
                Assert.Equal((string)reserve["id"], (string)opened["reserveId"]);
                Assert.Equal("E2E-1", (string)opened["externalNumber"]);
                string id = (string)opened["id"];

                // The empty object still counts as an item, so itemCount is 2, and the 1350 full
                // sum includes whatever the route fills in for it besides the two Borscht.
                var withItems = stand.Post("/order/items", new { orderId = id, items = new object[] { new { productId = Stand.Borscht, amount = 2 }, new { } } });
                Assert.Equal(2, (int)withItems["itemCount"]);
                Assert.Equal(1350m, (decimal)withItems["fullSum"]);
                Assert.Equal("E2E-2", (string)stand.Post("/order/external-number", new { orderId = id, externalNumber = "E2E-2" })["externalNumber"]);

                // A walk-in has no reserve, so reserveId comes back as JSON null, and the order
                // gets one guest named Гость.
                var walkIn = stand.Post("/order/walkin", new { tableNumber = 3 });
                Assert.Equal(JTokenType.Null, walkIn["reserveId"].Type);
                Assert.Equal("Гость", stand.Order((string)walkIn["id"]).Guests.Single().Name);
            }
        }

        [Fact]
        public void AWrongAutomationPinIsRefused()
        {
            using (var stand = new Stand("automation.pin=0000"))
            {
                Assert.Equal(400, Http.Send(stand.Url + "/reserve", HttpMethod.Post, new { tableNumber = 2 }).status);
            }
        }

        [Fact]
        public void ApplyDiscountTakesDryRunFromTheBodyElseTheConfig()
        {
            // dryRun=true in the settings holds whenever the request body does not say otherwise.
            using (var stand = new Stand("dryRun=true"))
            {
                stand.PutTerms(new { posReserveRef = Stand.SeededRef, discountEligible = true, discountPercent = 10 });
                string id = stand.OpenOrder();

                var dry = stand.Post("/order/apply-discount", new { orderId = id });
                Assert.True((bool)dry["outcome"]["dryRun"]);
                // The dry run leaves the order untouched, so its discount sum stays 0.
                Assert.Equal(0m, (decimal)dry["order"]["discountSum"]);

                var real = stand.Post("/order/apply-discount", new { orderId = id, dryRun = false });
                Assert.Equal("mirror", (string)real["outcome"]["source"]);
                // With dryRun false in the body, the discount is applied from the mirrored terms:
                // 10 percent of the 900 full sum is 90, leaving a result sum of 810.
                Assert.Equal(90m, (decimal)real["outcome"]["appliedAmount"]);
                Assert.Equal(810m, (decimal)real["order"]["resultSum"]);
            }
        }

        [Fact]
        public void BillAndPayPrintTheItemsAndAreRefusedUnlicensed()
        {
            using (var stand = new Stand())
            {
                string id = stand.OpenOrder();

                var bill = stand.Post("/order/bill", new { orderId = id });
                Assert.False((bool)bill["licensed"]);
                Assert.Contains("not licensed", (string)bill["reason"]);
                // The bill route prints the items before the refused BillOrder, so every item has
                // a print time though the order is not billed.
                Assert.All(stand.Order(id).Items, i => Assert.True(i.PrintTime.HasValue));

                var pay = stand.Post("/order/pay", new { orderId = id, paymentKind = "Cash" });
                Assert.False((bool)pay["licensed"]);
                Assert.False((bool)pay["closed"]);
                Assert.Equal("Наличные", (string)pay["paymentTypeName"]);
                // Pay finds the Cash payment type, named Наличные, yet is refused as well, so
                // nothing closes and the order stays New.
                Assert.Equal(OrderStatus.New, stand.Order(id).Status);
            }
        }

        [Fact]
        public void CleanupByReserveOrderPrefixAndCommentSweep()
        {
            using (var stand = new Stand())
            {
                string printed = stand.OpenOrder();
                // Billing leaves printed items, which the front will not delete along with the
                // order. Cleanup by reserve must still cancel the reserve and delete the order,
                // with every item written off.
                stand.Post("/order/bill", new { orderId = printed });
                var byReserve = stand.Post("/cleanup", new { reserveId = Stand.SeededReserve });
                Assert.Equal(Stand.SeededReserve, (string)byReserve["cancelled"].Single());
                Assert.Equal(OrderStatus.Deleted, stand.Order(printed).Status);
                Assert.All(stand.Order(printed).Items, i => Assert.True(i.Deleted));

                Func<string, string> walkIn = number => (string)stand.Post("/order/walkin", new { externalNumber = number })["id"];
                string single = walkIn("X-1");
                Assert.Equal(single, (string)stand.Post("/cleanup", new { orderId = single })["deleted"].Single());
                var prefixed = new[] { walkIn("E2E-1"), walkIn("E2E-2") };
                walkIn("KEEP-1");
                // Only the two E2E- orders are deleted, in the order they were opened; KEEP-1
                // stays.
                Assert.Equal(prefixed, stand.Post("/cleanup", new { externalNumberPrefix = "E2E-" })["deleted"].Select(t => (string)t));

                string marked = stand.NewReserve("Брони E2E");
                string unmarked = stand.NewReserve("гость");
                // The sweep cancels only the reserve commented Брони E2E; the one commented гость
                // stays New, and the KEEP-1 order survives as well.
                var swept = stand.Post("/cleanup", new { telvovioSweep = true })["cancelled"].Select(t => (string)t);
                Assert.Equal(new[] { marked }, swept);
                Assert.Single(stand.Get("/orders"), o => (string)o["externalNumber"] == "KEEP-1");
                Assert.Equal("New", (string)stand.Get("/reserves").Single(r => (string)r["id"] == unmarked)["status"]);
            }
        }

        [Fact]
        public void CjmRunGoesFromReserveToTheFinalState()
        {
            using (var stand = new Stand())
            {
                stand.PutTerms(new { reservationCode = "CJM-1", discountEligible = true, discountPercent = 10 });
                // No pay flag is sent, so steps.pay stays null. The final 810 is the 900 full sum
                // less the 10 percent discount of 90.
                var run = stand.Post("/cjm/run", new { tableNumber = 3, externalNumber = "CJM-1", productId = Stand.Borscht, amount = 2, bill = true });

                var steps = run["steps"];
                Assert.Equal((string)run["orderId"], (string)steps["opened"]["id"]);
                Assert.Equal(90m, (decimal)steps["discount"]["outcome"]["appliedAmount"]);
                Assert.False((bool)steps["bill"]["licensed"]);
                Assert.Null(steps["pay"]);
                Assert.Equal(810m, (decimal)steps["final"]["resultSum"]);
            }
        }

        [Fact]
        public void MirrorRoutesPutListSyncClearAndRekeyTheBackend()
        {
            using (var backend = new BackendStand())
            using (var stand = new Stand(backend.Settings()))
            {
                // An empty reservations list is refused with 400.
                Assert.Equal(400, Http.Send(stand.Url + "/reservations/put", HttpMethod.Post, new { reservations = new object[0] }).status);
                stand.PutTerms(new { reservationCode = "BR-1" }, new { reservationCode = "BR-2" });
                Assert.Equal(2, stand.Get("/reservations").Count());
                Assert.Equal(2, (int)stand.Get("/reservations/status")["store"]["records"]);

                Assert.Equal(0, (int)stand.Post("/reservations/clear")["store"]["records"]);

                backend.Post("/stub/reservations", new { reservationCode = "BR-3" });
                // After the clear, a sync fetches the one reservation put on the backend stub, so
                // the store holds 1 record.
                Assert.Equal(1, (int)stand.Post("/reservations/sync")["store"]["records"]);

                // A free port with nothing listening on it: rekeying to it empties the store to 0
                // records, and the next sync fails with ok false.
                string elsewhere = "http://127.0.0.1:" + Stand.FreePort();
                var rekeyed = stand.Post("/config/backend", new { baseUrl = elsewhere });
                Assert.Equal(elsewhere, (string)rekeyed["baseUrl"]);
                Assert.Equal(0, (int)rekeyed["store"]["store"]["records"]);
                Assert.False((bool)stand.Post("/reservations/sync")["ok"]);
            }
        }
    }
}
