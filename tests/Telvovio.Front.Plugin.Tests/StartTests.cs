/*
 * Checks the plugin's start and stop through its log and the front. With a backend, every part
 * starts, and Dispose leaves nothing reacting. With no backend and automation off, no backend part
 * starts and no control server listens.
 */
using System;
using System.Linq;
using System.Net.Http;
using Xunit;

namespace Telvovio.Front.Plugin.Tests
{
    /// <summary>Job 1: FrontHost loads the plugin; each part starts only where the settings say; unload stops all.</summary>
    public class StartTests
    {
        [Fact]
        public void EveryPartStartsWhereTheSettingsSayAndUnloadStopsThemAll()
        {
            using (var backend = new BackendStand())
            {
                var stand = new Stand(backend.Settings());
                Assert.True(stand.Logged("[mirror] reservation sync every 60s"));
                Assert.True(stand.Logged("[checks] push enabled"));
                Assert.True(stand.Logged($"[plugin] started: resolverMode=mirror backend={backend.Url} checkPush=True automation=True dryRun=False"));
                stand.PutTerms(new { posReserveRef = Stand.SeededRef, discountEligible = true, discountPercent = 10 });
                string id = stand.OpenOrder();

                // Disposed by hand rather than by using, so the front can still be billed and paid
                // after the plugin is unloaded.
                stand.Dispose();

                Assert.ThrowsAny<HttpRequestException>(() => stand.Get("/health"));
                // The 10% terms put above would discount the bill if the plugin still reacted;
                // after unload no discount is applied, and paying spools no check.
                Assert.Empty(stand.Bill(id).AppliedDiscounts);
                stand.Front.CashierPay(Guid.Parse(id), null);
                Assert.False(stand.Logged("closed check spooled"));
                Assert.True(stand.Logged("[automation] control server stopped"));
            }
        }

        [Fact]
        public void WithoutABackendNoBackendPartStarts()
        {
            int port = Stand.FreePort();
            // The port is given as a listen prefix but automation is off, so nothing binds it and
            // the health request below fails to connect.
            using (var stand = new Stand("resolverMode=backend", "automation.enabled=false", $"automation.listenPrefix=http://127.0.0.1:{port}/"))
            {
                Assert.True(stand.Logged("[plugin] started: resolverMode=backend backend=none checkPush=False automation=False"));
                Assert.ThrowsAny<HttpRequestException>(() => Http.Send($"http://127.0.0.1:{port}/health", HttpMethod.Get));

                // With automation off, the order is made through the front's own edit session on
                // its single reserve.
                var session = stand.Front.CreateEditSession();
                var order = session.ActivateReserveAndBindToOrder(stand.Front.GetReserves().Single());
                stand.Front.SubmitChanges(session, stand.Front.GetDefaultCredentials());
                stand.Front.CashierBill(order.Id);
                Assert.True(stand.Logged("no reservation discount (no backend configured (backendBaseUrl + posToken))"));
            }
        }
    }
}
