/*
 * Checks log shipping: the plugin's own log lines reach the backend's "logs" records, and the
 * verdict that /stub/logs returns sets the level, the batch size and whether shipping is on at
 * all. A LogShipper is built directly over a BackendClient, fed with Ship, and delivered with
 * Flush; the effects are read from the stub's records and from the host log's lines. A delivery
 * that fails is counted and warned about without throwing.
 */
using System.Linq;
using Resto.Front.Api;
using Telvovio.Front.Plugin.Backend;
using Telvovio.Front.Plugin.Logging;
using Xunit;

namespace Telvovio.Front.Plugin.Tests
{
    /// <summary>Job 6: the plugin's own log shipped to the backend.</summary>
    public class LogShipTests
    {
        /// <summary>
        /// Points PluginContext.Log at the given FrontLog before building the shipper, so the
        /// shipper's own [logship] lines land in hostLog, where the tests read them.
        /// </summary>
        private static LogShipper Shipper(string url, FrontLog hostLog)
        {
            PluginContext.Log = hostLog;
            return new LogShipper(new BackendClient(url, BackendStand.Token, null), new PluginContextLog());
        }

        [Fact]
        public void ThePluginsLogRecordsReachTheBackend()
        {
            using (var backend = new BackendStand())
            using (var stand = new Stand(backend.Settings()))
            {
                // Waits up to 20 for the startup line, since records are shipped in the background
                // after the plugin starts.
                Stand.Eventually(() => backend.Kept("logs").Any(r => ((string)r["message"]).StartsWith("[plugin] started")), 20);
                Assert.Equal("INFO", (string)backend.Kept("logs").First()["level"]);
            }
        }

        [Fact]
        public void TheServersVerdictSetsLevelBatchAndOff()
        {
            using (var backend = new BackendStand())
            {
                var hostLog = new FrontLog();
                var shipper = Shipper(backend.Url, hostLog);
                backend.Post("/stub/logs", new { enabled = true, effectiveLevel = "WARN", maxBatchRecords = 2, minIntervalSeconds = 1 });
                // Shipped before any verdict is known, so the Info line still goes out; the flush
                // that delivers it also brings back the WARN verdict.
                shipper.Ship(LogShipLevel.Info, "before the verdict");
                shipper.Flush();
                Assert.Contains(hostLog.Lines, l => l.Contains("[logship] level set by server: level=WARN enabled=True maxBatch=2"));

                // Under WARN the Info line is dropped; w1, e1 and w2 pass the level, but with
                // maxBatch 2 only w1 and e1 make it into the flush, so w2 is missing from the
                // result.
                shipper.Ship(LogShipLevel.Info, "below the level");
                shipper.Ship(LogShipLevel.Warn, "w1");
                shipper.Ship(LogShipLevel.Error, "e1");
                shipper.Ship(LogShipLevel.Warn, "w2");
                shipper.Flush();
                Assert.Equal(new[] { "before the verdict", "w1", "e1" }, backend.Kept("logs").Select(r => (string)r["message"]));

                // The OFF verdict takes effect only after the next flush fetches it; after that
                // even Error is not shipped, and nothing is queued for Take.
                backend.Post("/stub/logs", new { enabled = false, effectiveLevel = "OFF" });
                shipper.Flush();
                shipper.Ship(LogShipLevel.Error, "after off");
                Assert.False(shipper.IsShipping(LogShipLevel.Error));
                Assert.Empty(shipper.Take());
            }
        }

        [Fact]
        public void AFailedDeliveryIsCountedAndWarnedNeverThrown()
        {
            var hostLog = new FrontLog();
            // Nothing listens on the free port, so the flush fails, the one record is counted as
            // dropped and a warning is written, and no exception reaches the caller.
            var shipper = Shipper("http://127.0.0.1:" + Stand.FreePort(), hostLog);
            shipper.Ship(LogShipLevel.Error, "lost");
            shipper.Flush();

            Assert.Contains(hostLog.Lines, l => l.Contains("[logship] log delivery failed — 1 records dropped"));
        }
    }
}
