/*
 * Checks error reporting to GlitchTip, using a BackendStand as the store endpoint: an automation
 * failure must arrive as one event carrying the project and key from the DSN, a malformed DSN must
 * only switch reporting off with a warning, and a reporter built directly must stop at 60 events.
 */
using System.Linq;
using System.Threading;
using Resto.Front.Api;
using Telvovio.Front.Plugin.Logging;
using Xunit;

namespace Telvovio.Front.Plugin.Tests
{
    /// <summary>Job 7: the plugin's errors reported to GlitchTip.</summary>
    public class GlitchTipTests
    {
        private static string Dsn(BackendStand glitchTip) => "http://public-key@" + glitchTip.Url.Substring("http://".Length) + "/7";

        [Fact]
        public void ErrorsAndOnlyErrorsReachTheStoreEndpoint()
        {
            using (var glitchTip = new BackendStand())
            using (var stand = new Stand("sentry.dsn=" + Dsn(glitchTip)))
            {
                // Paying with the "Barter" kind makes /order/pay fail with an ArgumentException,
                // which is the error that gets reported.
                stand.Post("/order/pay", new { orderId = stand.OpenOrder(), paymentKind = "Barter" });
                Stand.Eventually(() => glitchTip.Kept("events").Count == 1);
                // After the first event arrives, the sleep gives any further events time to reach
                // the stub, so that Single proves only the error was sent and the logged "opened
                // order" info line was not.
                Thread.Sleep(1500);

                var kept = glitchTip.Kept("events").Single();
                Assert.Equal("7", (string)kept["project"]);
                Assert.Equal("public-key", (string)kept["key"]);
                Assert.Equal("[automation] POST /order/pay failed", (string)kept["event"]["message"]);
                Assert.Equal("System.ArgumentException", (string)kept["event"]["exception"]["values"][0]["type"]);
                Assert.True(stand.Logged("[automation] opened order"));
            }
        }

        [Fact]
        public void ABadDsnTurnsReportingOffWithAWarning()
        {
            using (var stand = new Stand("sentry.dsn=glitchtip.example/7"))
            {
                // With no scheme the DSN is rejected, a WARN line is logged, and the plugin keeps
                // running, as /health still reports ok.
                Assert.True(stand.Logged("WARN [glitchtip] invalid sentry.dsn — error reporting disabled"));
                Assert.True((bool)stand.Get("/health")["ok"]);
            }
        }

        [Fact]
        public void TheHourlyBudgetHolds()
        {
            using (var glitchTip = new BackendStand())
            {
                // PluginContext.Log is set before the PluginContextLog is built, because the
                // reporter is created here outside a running plugin.
                PluginContext.Log = new FrontLog();
                using (var reporter = GlitchTipReporter.TryCreate(Dsn(glitchTip), "test", new PluginContextLog()))
                {
                    // 65 errors are captured in one burst, but only 60 may arrive, which is the
                    // hourly budget.
                    for (int i = 0; i < 65; i++) reporter.Capture("error " + i);
                    Stand.Eventually(() => glitchTip.Kept("events").Count >= 60);
                }
                // Disposing the reporter ends the using block before the count is checked, and
                // exactly 60 must have been stored, not more.
                Assert.Equal(60, glitchTip.Kept("events").Count);
            }
        }
    }
}
