/*
 * Exercises the reservation mirror's sync against the BackendStand stub, a hand-rolled
 * HttpListener, or a port with no listener. Results are read from the sync reply, the
 * /reservations endpoints and the log. The tests cover paging, the store outliving a reload,
 * scheduled versus backend-ordered full resyncs, a cursor that fails to move, failure counting and
 * retention pruning.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Telvovio.Front.Plugin.Tests
{
    /// <summary>Job 4: the reservation mirror's sync from the backend.</summary>
    public class SyncTests
    {
        /// <summary>
        /// Every row is discount-eligible at 10%; only the codes differ.
        /// </summary>
        private static object[] Rows(params string[] codes) => codes.Select(c => (object)new { reservationCode = c, discountEligible = true, discountPercent = 10 }).ToArray();

        [Fact]
        public void SyncPagesThroughTheDeltaAndTheMirrorOutlivesAReload()
        {
            using (var backend = new BackendStand())
            using (var stand = new Stand(backend.Settings("mirror.pageSize=2")))
            {
                backend.Post("/stub/reservations", Rows("BR-1", "BR-2", "BR-3", "BR-4", "BR-5"));
                // Five rows at pageSize 2 arrive as pages of 2, 2 and 1, hence 3 pages and
                // revision 5.
                var first = stand.Post("/reservations/sync");
                Assert.Equal(5, (int)first["lastReceived"]);
                Assert.Equal(5, (int)first["store"]["revision"]);
                Assert.True(stand.Logged("[mirror] synced 5 reservation(s) in 3 page(s)"));

                backend.Post("/stub/reservations", Rows("BR-6"));
                // The second sync fetches only the row added since the first, so lastReceived is
                // 1, not 6.
                Assert.Equal(1, (int)stand.Post("/reservations/sync")["lastReceived"]);

                // The backend is disposed while the plugin is unloaded, so the 6 rows and revision
                // 6 seen afterwards can only come from the stored mirror.
                stand.Reload(() => backend.Server.Dispose());
                Assert.Equal(6, ((JArray)stand.Get("/reservations")).Count);
                Assert.Equal(6, (int)stand.Get("/reservations/status")["store"]["revision"]);
            }
        }

        [Fact]
        public void AScheduledResyncStartsFromZeroAndABackendOrderedOneRebuildsTheMirror()
        {
            using (var backend = new BackendStand())
            {
                backend.Post("/stub/reservations", Rows("BR-1", "BR-2"));
                // Each pass builds a new Stand with its own folder against the same backend
                // holding BR-1 and BR-2.
                foreach (var scheduled in new[] { true, false })
                using (var stand = new Stand(backend.Settings("mirror.fullResyncHours=" + (scheduled ? 6 : 0))))
                {
                    // A local-only row at revision 50 shows which kind of resync ran: it is kept,
                    // with revision 50, when scheduled, and dropped, leaving revision 2, when the
                    // backend orders a rebuild.
                    stand.Post("/reservations/put", new { reservation = new { reservationCode = "GONE" }, revision = 50 });
                    var outcome = stand.Post("/reservations/sync");

                    var held = ((JArray)stand.Get("/reservations")).Select(r => (string)r["reservationCode"]).OrderBy(c => c);
                    Assert.Equal(scheduled ? new[] { "BR-1", "BR-2", "GONE" } : new[] { "BR-1", "BR-2" }, held);
                    Assert.Equal(scheduled ? 50 : 2, (int)outcome["store"]["revision"]);
                    Assert.Equal(!scheduled, stand.Logged("backend ordered a full resync"));
                }
            }
        }

        [Fact]
        public void ACursorThatDoesNotMoveStopsTheRun()
        {
            int requests = 0;
            var port = Stand.FreePort();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                // A background thread cannot keep the test process alive; the catch absorbs the
                // exception GetContext throws once the listener is disposed.
                new Thread(() =>
                {
                    while (listener.IsListening)
                    {
                        try
                        {
                            var ctx = listener.GetContext();
                            Interlocked.Increment(ref requests);
                            // Every reply claims more pages yet reports revision 0 and the same
                            // row, so a sync that kept paging would never finish.
                            var body = Encoding.UTF8.GetBytes("{\"data\":{\"revision\":0,\"hasMore\":true,\"reservations\":[{\"reservationCode\":\"SAME\"}]}}");
                            ctx.Response.OutputStream.Write(body, 0, body.Length);
                            ctx.Response.Close();
                        }
                        catch (Exception) { }
                    }
                }) { IsBackground = true }.Start();

                using (var stand = new Stand($"backendBaseUrl=http://127.0.0.1:{port}", "posToken=t", "mirror.fullResyncHours=0"))
                {
                    Assert.True((bool)stand.Post("/reservations/sync")["ok"]);
                    // Exactly one request shows the run stopped after the first page instead of
                    // asking again with the unmoved cursor.
                    Assert.Equal(1, requests);
                    Assert.True(stand.Logged("backend reports hasMore but the cursor did not advance past 0"));
                }
            }
        }

        [Fact]
        public void FailedSyncsAreCountedAndKeepTheCursor()
        {
            // A free port with nothing listening makes every sync fail to connect.
            using (var stand = new Stand("backendBaseUrl=http://127.0.0.1:" + Stand.FreePort(), "posToken=t"))
            {
                // Seeds the revision at 4 so the test can see it unchanged after the failures.
                stand.Post("/reservations/put", new { reservation = new { reservationCode = "BR-1" }, revision = 4 });
                stand.Post("/reservations/sync");
                // Two failed syncs in a row give consecutiveFailures of 2.
                var outcome = stand.Post("/reservations/sync");

                Assert.False((bool)outcome["ok"]);
                Assert.Equal(2, (int)outcome["consecutiveFailures"]);
                Assert.NotNull((string)outcome["lastError"]);
                Assert.Equal(4, (int)outcome["store"]["revision"]);
            }
        }

        [Fact]
        public void SyncPrunesRowsPastTheRetention()
        {
            using (var backend = new BackendStand())
            using (var stand = new Stand(backend.Settings("mirror.retentionDays=7")))
            {
                // With retentionDays 7, OLD (validTo 8 days ago) falls outside the window and NEW
                // (6 days ago) inside, so both are received and one is kept.
                backend.Post("/stub/reservations", new object[]
                {
                    new { reservationCode = "OLD", validTo = DateTimeOffset.Now.AddDays(-8) },
                    new { reservationCode = "NEW", validTo = DateTimeOffset.Now.AddDays(-6) },
                });
                var outcome = stand.Post("/reservations/sync");

                Assert.Equal(2, (int)outcome["lastReceived"]);
                Assert.Equal(1, (int)outcome["store"]["records"]);
                Assert.True(stand.Logged("[mirror] pruned 1 reservation(s) past the retention window"));
            }
        }
    }
}
