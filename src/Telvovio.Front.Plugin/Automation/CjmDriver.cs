/*
 * Drives the point-of-sale terminal through scripted guest journeys (reserve a table, open an
 * order, add items, apply a discount, bill, pay and close) and cleans the resulting reserves and
 * orders up again. Each public operation returns an anonymous object for the caller to serialize,
 * usually an order snapshot re-read from the API after the change. Edits follow one pattern: get
 * credentials, build an edit session, queue changes and submit them in a single call. Lookups
 * resolve loose inputs with fallbacks and turn read failures into nulls. Cleanup walks reserves
 * and orders through cancel-bill, write-off, rebind, cancel and delete steps, logging and skipping
 * whatever fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Extensions;
using Telvovio.Front.Plugin.Config;
using Telvovio.Front.Plugin.Discounts;
using Telvovio.Front.Plugin.Logging;

namespace Telvovio.Front.Plugin.Automation
{
    sealed class CjmDriver
    {
        /// <summary>
        /// Configuration read live on each use: PIN, dry-run default and the values echoed by
        /// Health.
        /// </summary>
        readonly PluginConfig _cfg;
        readonly DiscountService _service;
        readonly IPluginLog _log;
        /// <summary>
        /// Serializes every public operation that locks it, so two requests never interleave edit
        /// sessions; Health, OrderState and RunCjm take no lock themselves, though RunCjm's steps
        /// each take it in turn.
        /// </summary>
        readonly object _gate = new object();

        public CjmDriver(PluginConfig cfg, DiscountService service, IPluginLog log)
        {
            _cfg = cfg;
            _service = service;
            _log = log;
        }

        /// <summary>
        /// Read from the plugin context on every access rather than cached in a field.
        /// </summary>
        static IOperationService Ops => PluginContext.Operations;

        /// <summary>
        /// Credentials for the edit submits and operations that follow: a configured non-blank PIN
        /// is authenticated afresh on each call, otherwise the terminal's default credentials are
        /// used.
        /// </summary>
        ICredentials Credentials()
        {
            if (!string.IsNullOrWhiteSpace(_cfg.AutomationPin))
            {
                return Ops.AuthenticateByPin(_cfg.AutomationPin);
            }

            return Ops.GetDefaultCredentials();
        }

        /// <summary>
        /// Needs no lock and never throws on the terminal lookup: terminalId is null when there is
        /// no host terminal or reading it fails.
        /// </summary>
        public object Health()
        {
            string terminalId = Safe(() =>
            {
                var t = Ops.GetHostTerminal();
                return t?.Id.ToString();
            });

            return new
            {
                ok = true,
                plugin = "Telvovio.Front.Plugin",
                resolverMode = _cfg.ResolverMode,
                applyMode = _cfg.ApplyMode,
                dryRun = _cfg.DryRun,
                discountTypeName = _cfg.DiscountTypeName,
                automationEnabled = _cfg.AutomationEnabled,
                terminalId,
            };
        }

        public object Catalog()
        {
            lock (_gate)
            {
                // A section whose Tables is null is listed with an empty table list rather than
                // failing the projection.
                var sections = Ops.GetHostTerminalRestaurantSections().Select(s => new
                {
                    id = s.Id.ToString(),
                    name = s.Name,
                    tables = (s.Tables ?? new List<ITable>()).Select(t => new { id = t.Id.ToString(), number = t.Number, name = t.Name, active = t.IsActive }).ToList(),
                }).ToList();

                var discountTypes = Ops.GetDiscountTypes().Where(t => !t.Deleted).Select(t => new { id = t.Id.ToString(), name = t.Name, isActive = t.IsActive, flexibleSum = t.DiscountByFlexibleSum }).ToList();
                var paymentTypes = Ops.GetPaymentTypes().Select(p => new { id = p.Id.ToString(), name = p.Name, kind = p.Kind.ToString(), enabled = p.IsEnabled }).ToList();
                // Only products with a positive price are listed, and at most the first 50 of
                // them.
                var products = Ops.GetActiveProducts().Where(p => p.Price > 0).Take(50).Select(p => new { id = p.Id.ToString(), name = p.Name, price = p.Price, type = p.Type.ToString() }).ToList();

                return new { sections, discountTypes, paymentTypes, products };
            }
        }

        public object CreateReserve(ReserveRequest req)
        {
            lock (_gate)
            {
                var creds = Credentials();
                var table = ResolveTable(req.TableId, req.TableNumber);

                // Start time is local now plus StartInMinutes, defaulting to 5; with
                // StartInMinutes = 30 at 12:00 the reserve starts at 12:30.
                DateTime start = DateTime.Now.AddMinutes(req.StartInMinutes ?? 5);
                var reserveId = Guid.NewGuid();
                // A blank phone is replaced by a fixed default number, which is the client's only
                // phone and is marked as main.
                var phones = new List<PhoneDto> { new PhoneDto { PhoneValue = string.IsNullOrWhiteSpace(req.Phone) ? "+70000000000" : req.Phone, IsMain = true } };

                var session = Ops.CreateEditSession();
                // A new client with a fresh id is created for every reserve; it is never looked up
                // or reused.
                var stub = session.CreateClient(Guid.NewGuid(), req.GuestName ?? "Telvovio E2E", phones, null, null);
                var reserveStub = session.CreateReserve(start, req.ActivityType ?? "Брони E2E", stub, new[] { table }, reserveId);
                if (req.GuestsCount.HasValue)
                {
                    session.ChangeReserveGuestsCount(req.GuestsCount.Value, reserveStub);
                }

                // IsNullOrEmpty here, not IsNullOrWhiteSpace, so a comment of spaces is still
                // written to the reserve.
                if (!string.IsNullOrEmpty(req.Comment))
                {
                    session.ChangeReserveComment(req.Comment, reserveStub);
                }

                // Client, reserve, guest count and comment are committed in one submit; Get maps
                // the reserve stub to the entity the server created.
                var reserve = Ops.SubmitChanges(session, creds).Get(reserveStub);
                _log.Info($"[automation] created reserve {reserve.Id} on table {table.Number} (\"{req.Comment}\")");
                // Both the server's reserve id and the locally generated reserveId are returned;
                // RunCjm feeds reserveId into OpenOrder.
                return new { id = reserve.Id.ToString(), reserveId = reserveId.ToString(), tableId = table.Id.ToString(), tableNumber = table.Number, status = reserve.Status.ToString(), comment = reserve.Comment };
            }
        }

        public object OpenOrder(OpenOrderRequest req)
        {
            lock (_gate)
            {
                var creds = Credentials();
                var reserve = GetReserve(req.ReserveId);
                var session = Ops.CreateEditSession();
                // Activating the reserve and creating its bound order happen in the same session,
                // so neither is committed without the other.
                var orderStub = session.ActivateReserveAndBindToOrder(reserve);
                if (!string.IsNullOrWhiteSpace(req.ExternalNumber))
                {
                    session.ChangeOrderExternalNumber(req.ExternalNumber, orderStub);
                }

                var order = Ops.SubmitChanges(session, creds).Get(orderStub);
                _log.Info($"[automation] opened order {order.Number} from reserve {reserve.Id} (externalNumber={order.ExternalNumber})");
                return Snapshot(order);
            }
        }

        // A plain order on a table with no reserve binding.
        public object CreateWalkinOrder(WalkinOrderRequest req)
        {
            lock (_gate)
            {
                var creds = Credentials();
                var table = ResolveTable(req.TableId, req.TableNumber);
                var session = Ops.CreateEditSession();
                var orderStub = session.CreateOrder(table);
                // AddItems later attaches every new item to an order's first guest, so this order
                // is given one.
                session.AddOrderGuest("Гость", orderStub);
                if (!string.IsNullOrWhiteSpace(req.ExternalNumber))
                {
                    session.ChangeOrderExternalNumber(req.ExternalNumber, orderStub);
                }

                var order = Ops.SubmitChanges(session, creds).Get(orderStub);
                _log.Info($"[automation] created walk-in order {order.Number} on table {table.Number} (no reserve)");
                return Snapshot(order);
            }
        }

        public object AddItems(AddItemsRequest req)
        {
            lock (_gate)
            {
                var creds = Credentials();
                var order = GetOrder(req.OrderId);
                // Every item goes to the first guest; with no guests the guest argument is null.
                var guest = order.Guests?.FirstOrDefault();
                var session = Ops.CreateEditSession();

                // A null Items list adds nothing, yet the empty session is still submitted and a
                // snapshot returned.
                foreach (var item in req.Items ?? new List<ItemDto>())
                {
                    // An unknown or empty product id does not fail: ResolveProduct falls back to
                    // another product from the active menu.
                    var product = ResolveProduct(item.ProductId);
                    session.AddOrderProductItem(item.Amount ?? 1m, product, order, guest, null, (OrderItemCourse)(-1), null);
                }

                // All items are committed in a single submit, so either the whole batch lands or
                // the submit throws.
                Ops.SubmitChanges(session, creds);
                // re-read through the api so the response reflects what the server actually stored
                return Snapshot(GetOrder(req.OrderId));
            }
        }

        public object SetExternalNumber(ExternalNumberRequest req)
        {
            lock (_gate)
            {
                var creds = Credentials();
                var order = GetOrder(req.OrderId);
                var session = Ops.CreateEditSession();
                session.ChangeOrderExternalNumber(req.ExternalNumber, order);
                Ops.SubmitChanges(session, creds);
                return Snapshot(GetOrder(req.OrderId));
            }
        }

        public object ApplyDiscount(ApplyDiscountRequest req)
        {
            lock (_gate)
            {
                var creds = Credentials();
                var order = GetOrder(req.OrderId);
                // A DryRun value on the request overrides the configured default; the "automation"
                // string is passed to the service as given.
                var outcome = _service.Apply("automation", Ops, order, creds, req.DryRun ?? _cfg.DryRun);
                // The snapshot is read with GetOrderOrNull, so a missing order after the discount
                // yields order = null instead of an exception.
                return new { outcome, order = Snapshot(GetOrderOrNull(req.OrderId)) };
            }
        }

        public object BillOrder(BillRequest req)
        {
            lock (_gate)
            {
                var creds = Credentials();
                var order = GetOrder(req.OrderId);
                // Printing never throws here; printStatus is null when printing succeeded or there
                // was nothing to print, and a message when it failed.
                var printStatus = PrintItemsBestEffort(order, creds);
                order = GetOrder(req.OrderId); // printing changed the order: bill the current one
                try
                {
                    // Tape width defaults to 80 when the request gives none.
                    var tapeText = Ops.BillOrder(order, req.TapeWidth ?? 80, creds);
                    return new { ok = true, licensed = true, printStatus, tapeText, order = Snapshot(GetOrderOrNull(req.OrderId)) };
                }
                catch (Exception ex) when (IsLicenseError(ex))
                {
                    _log.Warn("[automation] BillOrder not licensed on this stand: " + ex.Message);
                    return new { ok = false, licensed = false, reason = ex.Message, printStatus, order = Snapshot(GetOrderOrNull(req.OrderId)) };
                }
            }
        }

        public object PayOrder(PayRequest req)
        {
            lock (_gate)
            {
                var creds = Credentials();
                var order = GetOrder(req.OrderId);
                var paymentType = ResolvePaymentType(req.PaymentTypeId, req.PaymentKind);
                // The sum is captured before printing and reused for the payment item, so the
                // amount paid is the order's ResultSum at entry.
                var sum = order.ResultSum;
                var printStatus = PrintItemsBestEffort(order, creds);
                order = GetOrder(req.OrderId); // printing changed the order: pay the current one
                try
                {
                    Ops.AddPaymentItem(sum, null, paymentType, order, creds, null, null);
                    order = GetOrder(req.OrderId); // so did the payment item: close the current one
                    var cheque = new ChequeAdditionalInfo(false, null, null, null, null, false);
                    Ops.PayOrder(order, true, creds, cheque);
                    _log.Info($"[automation] paid + closed order {order.Number} ({sum:0.00}₽ via {paymentType.Name})");
                    var closed = GetOrderOrNull(req.OrderId);
                    // closed is true when the order can no longer be read back (null) or its
                    // status text equals "Closed" ignoring case; a status read that throws yields
                    // null text and counts as not closed.
                    return new
                    {
                        closed = closed == null || string.Equals(Safe(() => closed.Status.ToString()), "Closed", StringComparison.OrdinalIgnoreCase),
                        licensed = true,
                        sum,
                        paymentTypeName = paymentType.Name,
                        printStatus,
                        order = Snapshot(closed),
                    };
                }
                catch (Exception ex) when (IsLicenseError(ex))
                {
                    _log.Warn("[automation] pay/close not licensed on this stand: " + ex.Message);
                    return new { closed = false, licensed = false, reason = ex.Message, sum, paymentTypeName = paymentType.Name, printStatus, order = Snapshot(GetOrderOrNull(req.OrderId)) };
                }
            }
        }

        /// <summary>
        /// Sends every cooking item of the order to print in one call and turns any failure into a
        /// message, so billing and payment continue even when printing fails.
        /// </summary>
        string PrintItemsBestEffort(IOrder order, ICredentials creds)
        {
            try
            {
                // A null Items collection is treated as empty, and then nothing is printed.
                var cooking = order.Items?.OfType<IOrderCookingItem>().ToList() ?? Enumerable.Empty<IOrderCookingItem>().ToList();
                if (cooking.Count > 0)
                {
                    Ops.PrintOrderItems(order, cooking, creds);
                }

                return null;
            }
            catch (Exception ex)
            {
                _log.Warn("[automation] PrintOrderItems failed: " + ex.Message);
                return "print skipped: " + ex.Message;
            }
        }

        /// <summary>
        /// Classifies an exception by message text alone: "License check failed" matches through
        /// the case-insensitive substring "licens", while a null exception or null message gives
        /// false.
        /// </summary>
        static bool IsLicenseError(Exception ex)
        {
            return ex != null && ex.Message != null && ex.Message.IndexOf("licens", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Takes no lock and throws InvalidOperationException when the id does not parse or the
        /// order cannot be read.
        /// </summary>
        public object OrderState(string orderId)
        {
            return Snapshot(GetOrder(orderId));
        }

        /// <summary>
        /// Runs up to four independent clean-up modes in a fixed order (one reserve id, one order
        /// id, an external-number prefix, a comment-marker sweep) and collects the ids of cancelled
        /// reserves and deleted orders across all of them.
        /// </summary>
        public object Cleanup(CleanupRequest req)
        {
            lock (_gate)
            {
                var creds = Credentials();
                var cancelled = new List<string>();
                var deleted = new List<string>();

                if (!string.IsNullOrWhiteSpace(req.ReserveId))
                {
                    // TryGetReserveById is tried first; if the id does not parse or the lookup
                    // yields nothing, all reserves are scanned for one whose id text matches
                    // exactly.
                    var reserve = SafeReserve(req.ReserveId) ?? Ops.GetReserves().FirstOrDefault(x => x.Id.ToString() == req.ReserveId);
                    if (reserve != null) SweepReserve(reserve, creds, cancelled, deleted);
                }

                if (!string.IsNullOrWhiteSpace(req.OrderId))
                {
                    var order = GetOrderOrNull(req.OrderId);
                    if (order != null)
                    {
                        // An order bound to a reserve is cleaned through that reserve's sweep;
                        // only unbound orders are deleted directly.
                        if (order.ReserveId.HasValue)
                        {
                            var linked = Ops.GetReserves().FirstOrDefault(x => x.Id == order.ReserveId.Value);
                            if (linked != null) SweepReserve(linked, creds, cancelled, deleted);
                        }
                        else
                        {
                            DeleteOrderSafe(order, creds, deleted);
                        }
                    }
                }

                if (!string.IsNullOrWhiteSpace(req.ExternalNumberPrefix))
                {
                    // Matching is an ordinal prefix test on the external number, with null treated
                    // as empty, and reserve-linked orders are excluded, so only orphan orders are
                    // deleted here.
                    var orphans = Ops.GetOrders(false, true)
                        .Where(o => (o.ExternalNumber ?? "").StartsWith(req.ExternalNumberPrefix, StringComparison.Ordinal) && !o.ReserveId.HasValue)
                        .ToList();
                    foreach (var o in orphans) DeleteOrderSafe(o, creds, deleted);
                }

                // Only an explicit true runs the sweep; null or false skips it.
                if (req.TelvovioSweep == true)
                {
                    // A blank marker falls back to the default marker string, matched as a
                    // case-insensitive substring of each reserve's comment.
                    var marker = string.IsNullOrWhiteSpace(req.CommentMarker) ? "Брони" : req.CommentMarker;
                    foreach (var r in Ops.GetReserves().Where(r => (r.Comment ?? "").IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0).ToList())
                        SweepReserve(r, creds, cancelled, deleted);
                }

                return new { cancelled, deleted };
            }
        }

        /// <summary>
        /// Brings one reserve to a cancelled state, clearing whatever blocks cancellation on its
        /// order first, and re-reading reserve and order after each change because each step alters
        /// them. A reserve that is closed with no live order, or whose order is already closed, is
        /// left untouched. Every sub-step logs and swallows its own failure, so the sweep continues
        /// as far as it can.
        /// </summary>
        void SweepReserve(IReserve r, ICredentials creds, List<string> cancelled, List<string> deleted)
        {
            if (r == null)
            {
                return;
            }

            var id = r.Id;
            // Refresh from the server; if the re-read fails, the caller's copy is used.
            r = Safe(() => Ops.GetReserveById(id)) ?? r;
            var order = LiveOrder(r);
            if (order == null && r.Status == ReserveStatus.Closed)
            {
                return;
            }

            if (order != null && order.Status == OrderStatus.Closed)
            {
                return;
            }

            // A closed reserve that still has an open order is reopened before anything else; if
            // reopening fails the reserve is abandoned.
            if (r.Status == ReserveStatus.Closed)
            {
                if (!TryReopen(r, creds))
                {
                    return;
                }

                r = Safe(() => Ops.GetReserveById(id)) ?? r;
                order = LiveOrder(r);
            }

            if (order != null)
            {
                // A billed order has its bill cancelled first; the order is only re-read when that
                // cancel succeeds.
                if (order.Status == OrderStatus.Bill && TryCancelBill(order, creds))
                {
                    order = Safe(() => Ops.GetOrderById(order.Id)) ?? order;
                }

                // After writing off printed items the order is re-resolved through the reserve,
                // and LiveOrder returns null if the write-off left it deleted.
                if (HasPrintedItems(order))
                {
                    RemovePrintedItems(order, creds);
                    r = Safe(() => Ops.GetReserveById(id)) ?? r;
                    order = LiveOrder(r);
                }
            }

            // With no live order left, a fresh order is bound to the reserve; if binding leaves
            // the reserve closed it is reopened before cancelling.
            if (order == null && TryRebindFreshOrder(r, creds))
            {
                r = Safe(() => Ops.GetReserveById(id)) ?? r;
                if (r.Status == ReserveStatus.Closed && TryReopen(r, creds))
                {
                    r = Safe(() => Ops.GetReserveById(id)) ?? r;
                }

                order = LiveOrder(r);
            }

            // A successful cancel ends the sweep; the order is only deleted when cancelling
            // failed.
            if (TryCancel(r, creds, cancelled)) return;

            // Deletion is limited to an order that no longer carries a reserve id, matching the
            // rule DeleteOrderSafe enforces itself.
            if (order != null && !order.ReserveId.HasValue)
            {
                DeleteOrderSafe(order, creds, deleted);
            }
        }

        // The reserve's order, but only if it can still be read and is not deleted.
        IOrder LiveOrder(IReserve r)
        {
            var oid = r?.Order?.Id;
            if (!oid.HasValue)
            {
                return null;
            }

            var order = Safe(() => Ops.GetOrderById(oid.Value));
            // A read that throws is treated like a missing order.
            return (order == null || order.Status == OrderStatus.Deleted) ? null : order;
        }

        // Does the order carry a cooking ticket that was physically printed (PrintTime set)?
        static bool HasPrintedItems(IOrder o)
        {
            var items = o?.Items;
            return items != null && items.Any(i => !i.Deleted && i.PrintTime.HasValue);
        }

        /// <summary>
        /// Activates the reserve and binds it to a new order in one submit; returns false and logs
        /// if the submit throws.
        /// </summary>
        bool TryRebindFreshOrder(IReserve r, ICredentials creds)
        {
            try
            {
                var session = Ops.CreateEditSession();
                session.ActivateReserveAndBindToOrder(r);
                Ops.SubmitChanges(session, creds);
                return true;
            }
            catch (Exception ex)
            {
                _log.Warn($"[automation] rebind order for reserve {r.Id}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns false and logs instead of throwing, so callers re-read the order only after a
        /// successful cancel.
        /// </summary>
        bool TryCancelBill(IOrder o, ICredentials creds)
        {
            try
            {
                Ops.CancelBill(o, creds);
                return true;
            }
            catch (Exception ex)
            {
                _log.Warn($"[automation] cancel bill on order {o.Id}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Writes off every non-deleted item with a print time, using the first active removal
        /// type, in a single call. Without any active removal type the items stay on the order and
        /// only a warning is logged; a failing call is logged and swallowed too.
        /// </summary>
        void RemovePrintedItems(IOrder order, ICredentials creds)
        {
            if (order == null)
            {
                return;
            }

            var printed = (order.Items ?? Enumerable.Empty<IOrderRootItem>()).Where(i => !i.Deleted && i.PrintTime.HasValue).ToList();
            if (printed.Count == 0)
            {
                return;
            }

            var removalType = Ops.GetActiveRemovalTypes().FirstOrDefault();
            if (removalType == null)
            {
                _log.Warn($"[automation] order {order.Id} has printed items but no active removal type configured — can't write them off");
                return;
            }

            try
            {
                // WithoutWriteoff is paired with the chosen removal type; the reason text is
                // fixed.
                Ops.DeletePrintedOrderItems("Telvovio E2E cleanup", WriteoffOptions.WithoutWriteoff(removalType), order, printed, creds);
                _log.Info($"[automation] wrote off {printed.Count} printed item(s) on order {order.Id}");
            }
            catch (Exception ex)
            {
                _log.Warn($"[automation] delete printed items on order {order.Id}: {ex.Message}");
            }
        }

        /// <summary>
        /// Cancels the reserve with reason ClientRefused and records its id in acc only on success.
        /// </summary>
        bool TryCancel(IReserve r, ICredentials creds, List<string> acc)
        {
            if (r == null || r.Status == ReserveStatus.Closed) return false; // already closed: nothing to do
            try
            {
                Ops.CancelReserve(r, ReserveCancelReason.ClientRefused, creds);
                acc.Add(r.Id.ToString());
                return true;
            }
            catch (Exception ex)
            {
                _log.Warn($"[automation] cancel reserve {r.Id}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Reopens a closed reserve through an edit session; false and a warning when the submit
        /// throws.
        /// </summary>
        bool TryReopen(IReserve r, ICredentials creds)
        {
            try
            {
                var session = Ops.CreateEditSession();
                session.ReopenReserve(r);
                Ops.SubmitChanges(session, creds);
                return true;
            }
            catch (Exception ex)
            {
                _log.Warn($"[automation] reopen reserve {r.Id}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Deletes an unbound order, first cancelling a bill and writing off printed items when
        /// present. Closed, deleted and reserve-linked orders are skipped, and the id is added to
        /// acc only when deletion succeeds or the write-off already left the order gone or deleted.
        /// </summary>
        void DeleteOrderSafe(IOrder o, ICredentials creds, List<string> acc)
        {
            if (o == null || o.Status == OrderStatus.Closed || o.Status == OrderStatus.Deleted)
            {
                return;
            }

            if (o.ReserveId.HasValue)
            {
                return; // the reserve sweep owns reserve-linked orders — don't rip one out from under its reserve
            }

            try
            {
                if (o.Status == OrderStatus.Bill && TryCancelBill(o, creds))
                {
                    o = Safe(() => Ops.GetOrderById(o.Id)) ?? o;
                }

                if (HasPrintedItems(o))
                {
                    RemovePrintedItems(o, creds);
                    var fresh = Safe(() => Ops.GetOrderById(o.Id));
                    // If writing off the printed items removed or deleted the order, it is counted
                    // as deleted without a separate delete call.
                    if (fresh == null || fresh.Status == OrderStatus.Deleted)
                    {
                        acc.Add(o.Id.ToString());
                        return;
                    }

                    o = fresh;
                }

                Ops.DeleteOrder(o, creds);
                acc.Add(o.Id.ToString());
            }
            catch (Exception ex)
            {
                // Any failure is logged and the id is not recorded, so the caller's list only
                // holds orders actually removed.
                _log.Warn($"[automation] delete order {o.Id}: {ex.Message}");
            }
        }

        public object ListReserves()
        {
            lock (_gate)
            {
                return Ops.GetReserves().Select(r => new
                {
                    id = r.Id.ToString(),
                    status = r.Status.ToString(),
                    comment = r.Comment,
                    hasOrder = r.Order != null,
                    orderId = r.Order?.Id.ToString(),
                    tables = (r.Tables ?? new List<ITable>()).Select(t => t.Number).ToList(),
                }).ToList();
            }
        }

        public object ListOrders()
        {
            lock (_gate)
            {
                return Ops.GetOrders(false, true).Select(o => new
                {
                    id = o.Id.ToString(),
                    number = o.Number,
                    status = o.Status.ToString(),
                    externalNumber = o.ExternalNumber,
                    reserveId = o.ReserveId?.ToString(),
                    resultSum = o.ResultSum,
                }).ToList();
            }
        }

        // Composite: create reserve → open order → add items → (optionally) discount → bill → pay/close.
        public object RunCjm(RunCjmRequest req)
        {
            // The trigger is lower-cased, and only "explicit" (also the blank default) applies a
            // discount; for example "Auto" becomes "auto" and the discount step is skipped.
            var trigger = string.IsNullOrWhiteSpace(req.DiscountTrigger) ? "explicit" : req.DiscountTrigger.ToLowerInvariant();
            var steps = new Dictionary<string, object>();

            // CreateReserve, OpenOrder and AddItems run outside SafeStep, so a failure in any of
            // them aborts the whole run with an exception.
            var reserve = CreateReserve(new ReserveRequest
            {
                TableId = req.TableId,
                TableNumber = req.TableNumber,
                GuestName = req.GuestName,
                Phone = req.Phone,
                GuestsCount = req.GuestsCount,
                Comment = req.Comment,
                StartInMinutes = req.StartInMinutes,
            });
            steps["reserve"] = reserve;

            // Reads the reserveId field of CreateReserve's anonymous result through dynamic
            // binding, so that field name must stay in step with CreateReserve.
            var opened = OpenOrder(new OpenOrderRequest { ReserveId = ((dynamic)reserve).reserveId, ExternalNumber = req.ExternalNumber });
            steps["opened"] = opened;
            string orderId = ((dynamic)opened).id;

            var items = req.Items ?? new List<ItemDto>();
            // Item selection falls back in order: the explicit list, then a single ProductId with
            // Amount, then one item with no product id, which ResolveProduct maps to the first
            // priced product.
            if (items.Count == 0 && !string.IsNullOrWhiteSpace(req.ProductId))
            {
                items = new List<ItemDto> { new ItemDto { ProductId = req.ProductId, Amount = req.Amount } };
            }

            if (items.Count == 0)
            {
                items = new List<ItemDto> { new ItemDto { ProductId = null, Amount = req.Amount } };
            }

            steps["items"] = AddItems(new AddItemsRequest { OrderId = orderId, Items = items });

            if (trigger == "explicit")
            {
                steps["discount"] = ApplyDiscount(new ApplyDiscountRequest { OrderId = orderId, DryRun = req.DryRun });
            }

            // Bill and Pay run only when explicitly true, and each is wrapped so its failure is
            // recorded in steps instead of ending the run.
            if (req.Bill == true)
            {
                steps["bill"] = SafeStep(() => BillOrder(new BillRequest { OrderId = orderId }));
            }

            if (req.Pay == true)
            {
                steps["pay"] = SafeStep(() => PayOrder(new PayRequest { OrderId = orderId, PaymentTypeId = req.PaymentTypeId, PaymentKind = req.PaymentKind }));
            }
            else
            {
                // A final snapshot is taken only when no payment was requested; after a payment
                // the pay step already carries the order snapshot.
                steps["final"] = OrderState(orderId);
            }

            return new { orderId, trigger, steps };
        }

        object SafeStep(Func<object> f)
        {
            try
            {
                return f();
            }
            catch (Exception ex)
            {
                // surface a failure as a step result, don't kill the whole run
                return new { error = ex.Message, type = ex.GetType().Name };
            }
        }

        /// <summary>
        /// Picks a table by id (case-insensitive), then by number, then the first active table,
        /// then any table; with tableId "x" unmatched and tableNumber 7, table number 7 is chosen
        /// if it exists. Throws only when the terminal's sections have no tables at all.
        /// </summary>
        ITable ResolveTable(string tableId, int? tableNumber)
        {
            var tables = Ops.GetHostTerminalRestaurantSections().SelectMany(s => s.Tables ?? new List<ITable>()).ToList();
            ITable picked = null;
            if (!string.IsNullOrWhiteSpace(tableId))
            {
                picked = tables.FirstOrDefault(t => string.Equals(t.Id.ToString(), tableId, StringComparison.OrdinalIgnoreCase));
            }

            picked = picked ?? (tableNumber.HasValue ? tables.FirstOrDefault(t => t.Number == tableNumber.Value) : null);
            picked = picked ?? tables.FirstOrDefault(t => t.IsActive) ?? tables.FirstOrDefault();
            if (picked == null)
            {
                throw new InvalidOperationException("no table available on this terminal's sections");
            }

            return picked;
        }

        /// <summary>
        /// An unmatched or blank id falls back to the first product with a positive price, then to
        /// any active product; throws only on an empty menu.
        /// </summary>
        IProduct ResolveProduct(string productId)
        {
            var products = Ops.GetActiveProducts();
            IProduct picked = null;
            if (!string.IsNullOrWhiteSpace(productId))
            {
                picked = products.FirstOrDefault(p => string.Equals(p.Id.ToString(), productId, StringComparison.OrdinalIgnoreCase));
            }

            picked = picked ?? products.FirstOrDefault(p => p.Price > 0) ?? products.FirstOrDefault();
            if (picked == null)
            {
                throw new InvalidOperationException("no sellable product found in the active menu");
            }

            return picked;
        }

        /// <summary>
        /// Considers enabled payment types only: id match first, then the first of the requested
        /// kind (Card when kind is blank), then any enabled type.
        /// </summary>
        IPaymentType ResolvePaymentType(string paymentTypeId, string kind)
        {
            var all = Ops.GetPaymentTypes().Where(p => p.IsEnabled).ToList();
            IPaymentType picked = null;
            if (!string.IsNullOrWhiteSpace(paymentTypeId))
            {
                picked = all.FirstOrDefault(p => string.Equals(p.Id.ToString(), paymentTypeId, StringComparison.OrdinalIgnoreCase));
            }

            // The kind is parsed even when the id already matched, and an unparseable name throws
            // ArgumentException from Enum.Parse.
            var wantKind = string.IsNullOrWhiteSpace(kind) ? PaymentTypeKind.Card : (PaymentTypeKind)Enum.Parse(typeof(PaymentTypeKind), kind, ignoreCase: true);
            picked = picked ?? all.FirstOrDefault(p => p.Kind == wantKind) ?? all.FirstOrDefault();
            if (picked == null)
            {
                throw new InvalidOperationException("no enabled payment type found");
            }

            return picked;
        }

        IReserve GetReserve(string reserveId)
        {
            var r = SafeReserve(reserveId);
            if (r == null)
            {
                throw new InvalidOperationException($"reserve '{reserveId}' not found");
            }

            return r;
        }

        /// <summary>
        /// An unparseable id or a lookup that throws both yield null.
        /// </summary>
        IReserve SafeReserve(string reserveId)
        {
            if (!Guid.TryParse(reserveId, out var guid))
            {
                return null;
            }

            return Safe(() => Ops.TryGetReserveById(guid));
        }

        IOrder GetOrder(string orderId)
        {
            var o = GetOrderOrNull(orderId);
            if (o == null)
            {
                throw new InvalidOperationException($"order '{orderId}' not found (closed or invalid id)");
            }

            return o;
        }

        /// <summary>
        /// Returns null instead of throwing for a malformed id or a failed read, which lets callers
        /// report a vanished order as null.
        /// </summary>
        IOrder GetOrderOrNull(string orderId)
        {
            if (!Guid.TryParse(orderId, out var guid))
            {
                return null;
            }

            return Safe(() => Ops.GetOrderById(guid));
        }

        /// <summary>
        /// Flattens the order into plain values; discountSum adds up every applied discount, so
        /// discounts of 50 and 25 report 75. A null order gives null, and null discount, payment or
        /// item collections give empty lists and a zero count.
        /// </summary>
        object Snapshot(IOrder order)
        {
            if (order == null)
            {
                return null;
            }

            var discounts = new List<object>();
            var discountSum = 0m;
            if (order.AppliedDiscounts != null)
            {
                foreach (var d in order.AppliedDiscounts)
                {
                    discounts.Add(new { type = d.Discount?.DiscountType?.Name, sum = d.DiscountSum });
                    discountSum += d.DiscountSum;
                }
            }

            var payments = new List<object>();
            if (order.Payments != null)
            {
                foreach (var p in order.Payments)
                {
                    payments.Add(new { type = p.Type?.Name, sum = p.Sum, status = p.Status.ToString() });
                }
            }

            return new
            {
                id = order.Id.ToString(),
                number = order.Number,
                status = order.Status.ToString(),
                externalNumber = order.ExternalNumber,
                reserveId = order.ReserveId?.ToString(),
                fullSum = order.FullSum,
                resultSum = order.ResultSum,
                discountSum,
                discounts,
                payments,
                itemCount = order.Items?.Count ?? 0,
                openTime = order.OpenTime,
                closeTime = order.CloseTime,
            };
        }

        /// <summary>
        /// Swallows every exception and returns default(T), null for reference types, so callers
        /// cannot tell a failed read from an absent entity.
        /// </summary>
        static T Safe<T>(Func<T> f)
        {
            try
            {
                return f();
            }
            catch
            {
                return default;
            }
        }
    }
}
