/*
 * Builds the plugin at load time from the settings: one log chain (the host log, wrapped so
 * records can also be shipped, wrapped again for error reporting when a reporter can be created),
 * an optional backend client, a discount resolver chosen by mode, the bill-time discount hook, and
 * the optional check push and automation server. Each disposable part is pushed onto a stack as it
 * is made. Dispose pops them last-first. If construction fails partway, the parts built so far are
 * disposed and the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api;
using Telvovio.Front.Plugin.Automation;
using Telvovio.Front.Plugin.Backend;
using Telvovio.Front.Plugin.Checks;
using Telvovio.Front.Plugin.Config;
using Telvovio.Front.Plugin.Discounts;
using Telvovio.Front.Plugin.Logging;
using Telvovio.Front.Plugin.Reservations;
using Telvovio.Front.Plugin.Resolvers;

namespace Telvovio.Front.Plugin
{
    /// <summary>
    /// What iikoFront creates when it loads the plugin: reads the settings and joins the parts, each only
    /// where the settings say. Dispose is the unload and undoes all of it, last part first.
    /// </summary>
    public sealed class FrontPlugin : IFrontPlugin
    {
        /// <summary>
        /// Parts in creation order. Because they are popped last-first, the backend client is
        /// disposed after the shipper, sync service and check push that were built on it.
        /// </summary>
        private readonly Stack<IDisposable> _parts = new Stack<IDisposable>();

        public FrontPlugin()
        {
            try
            {
                var cfg = PluginConfig.Load();
                // The reporter and the shipper get this bare host log, not the wrapped one, so
                // their own messages go straight to the host log instead of back through shipping
                // or reporting.
                IPluginLog hostLog = new PluginContextLog();
                var shipLog = new LogShipLog(hostLog);
                IPluginLog log = shipLog;
                var reporter = GlitchTipReporter.TryCreate(cfg.SentryDsn, cfg.SentryEnvironment, hostLog);
                if (reporter != null)
                {
                    // When TryCreate returns null, log stays the shipping wrapper, and no reporter
                    // is owned.
                    log = new GlitchTipLog(shipLog, Own(reporter));
                }

                BackendClient? backend = null;
                // Without backend settings, backend stays null. Then no shipper, sync service or
                // check push is started, and a backend-mode resolver answers no discount.
                if (cfg.BackendConfigured)
                {
                    backend = Own(new BackendClient(cfg.BackendBaseUrl, cfg.PosToken, log));
                    if (cfg.LogShipEnabled)
                    {
                        var shipper = Own(new LogShipper(backend, hostLog));
                        shipLog.Attach(shipper);
                        shipper.Start();
                    }
                }

                IDiscountResolver resolver;
                ReservationStore? store = null;
                ReservationSyncService? sync = null;
                if (cfg.UseBackend)
                {
                    // backend may be null here. The resolver then returns a no-match decision with
                    // a reason instead of calling out.
                    resolver = new BackendDiscountResolver(backend);
                }
                else
                {
                    store = new ReservationStore(cfg.MirrorStoreDir, log);
                    if (backend != null)
                    {
                        sync = Own(new ReservationSyncService(cfg, backend, store, log));
                        sync.Start();
                    }
                    // The mirror asks the backend on a miss only when a backend exists and mirror
                    // fallback is enabled.
                    var fallback = backend != null && cfg.MirrorBackendFallback ? new BackendDiscountResolver(backend) : null;
                    resolver = new MirrorDiscountResolver(cfg, store, sync, fallback, log);
                }

                var service = new DiscountService(resolver, new DiscountApplier(cfg, log), log);
                // The subscription token is owned, so unloading the plugin also unsubscribes the
                // bill hook.
                Own(PluginContext.Notifications.BeforeOrderBill.Subscribe(bill =>
                {
                    try
                    {
                        var outcome = service.Apply("bill", bill.os, bill.order, bill.os.GetDefaultCredentials(), cfg.DryRun);
                        if (!outcome.Matched)
                        {
                            log.Info($"[bill] order {bill.order?.Number}: no reservation discount ({outcome.Reason})");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception is logged and swallowed, so a failed discount never stops
                        // the cashier's bill.
                        log.Error($"[bill] reservation discount failed on order {bill.order?.Number}; the bill goes on without it", ex);
                    }
                }));

                CheckPushService? checkPush = null;
                if (cfg.CheckPushEnabled && backend != null)
                {
                    checkPush = Own(new CheckPushService(cfg, backend, log));
                    checkPush.Start();
                    // Subscribed after Start and owned after checkPush, so on unload the
                    // subscription is dropped before the service is disposed.
                    Own(PluginContext.Notifications.OrderChanged.Subscribe(checkPush.OnOrderChanged));
                }

                if (cfg.AutomationEnabled)
                {
                    // Own runs before Start, so if Start throws, the server is already on the
                    // stack and the catch below disposes it.
                    Own(new AutomationServer(cfg, service, log, checkPush, store, sync, backend)).Start();
                }
                log.Info($"[plugin] started: resolverMode={cfg.ResolverMode} backend={(backend != null ? cfg.BackendBaseUrl : "none")} " +
                         $"checkPush={checkPush != null} automation={cfg.AutomationEnabled} dryRun={cfg.DryRun}");
            }
            catch
            {
                Dispose(); // the host gets no plugin to unload: undo the parts started so far
                throw;
            }
        }

        /// <summary>
        /// Returns the part it was given, so a part can be created and owned in one expression.
        /// </summary>
        private T Own<T>(T part) where T : IDisposable
        {
            _parts.Push(part);
            return part;
        }

        public void Dispose()
        {
            // Each part is popped before it is disposed. If one Dispose throws, the exception
            // leaves this method with the remaining parts still on the stack.
            while (_parts.Count > 0)
            {
                _parts.Pop().Dispose();
            }
        }
    }
}
