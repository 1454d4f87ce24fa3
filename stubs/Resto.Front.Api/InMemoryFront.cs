// Stand-in for iikoFront itself (a host program that can't be had here): an in-memory front that plays the POS
// behind the plugin API. It keeps its catalogue (read from a JSON file), reserves and orders, and does the
// plain POS work: sums, discounts, edit sessions, statuses, printing, cancel/delete, PIN users, the cashier's
// bill and pay, and the BeforeOrderBill and OrderChanged notifications. A plugin's own BillOrder,
// AddPaymentItem and PayOrder need a licence that this front never has: they are always refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api
{
    /// <summary>
    /// An in-memory front whose catalogue comes from a JSON file, with seeded reserves bound to
    /// tables by number; every read and change runs under one lock. Edit sessions only queue
    /// changes: SubmitChanges runs them in order against this front, then raises OrderChanged once
    /// for each order they touched. An order goes from New to Bill through CashierBill, after
    /// BeforeOrderBill, and back through CancelBill. CashierPay takes it to Closed and closes its
    /// reserve too. It becomes Deleted only while no printed item is left unwritten-off. Order
    /// numbers count up from 1 in creation order.
    /// </summary>
    public sealed class InMemoryFront : IOperationService, INotificationService
    {
        private static readonly User DefaultUser = new User { Name = "front" };

        // One gate for every read and change; notifications are raised under it, so they arrive in order.
        private readonly object _gate = new object();
        private readonly Catalogue _catalogue;
        private readonly List<Reserve> _reserves = new List<Reserve>();
        private readonly List<Order> _orders = new List<Order>();
        private readonly Subject<(IOrder order, IOperationService os)> _beforeBill = new Subject<(IOrder order, IOperationService os)>();
        private readonly Subject<IOrder> _orderChanged = new Subject<IOrder>();
        private int _lastNumber;

        private InMemoryFront(Catalogue catalogue)
        {
            _catalogue = catalogue;
            foreach (var seed in catalogue.Reserves)
            {
                var table = AllTables().FirstOrDefault(t => t.Number == seed.TableNumber)
                    ?? throw new InvalidOperationException($"reserve {seed.Id}: no table number {seed.TableNumber}");
                _reserves.Add(new Reserve { Id = seed.Id, ExternalId = seed.ExternalId, Comment = seed.Comment, Tables = new ITable[] { table } });
            }
        }

        /// <summary>A front whose catalogue (sections and tables, products, discount, payment and removal
        /// types, users, reserves) comes from a JSON file.</summary>
        public static InMemoryFront Load(string catalogueFile)
        {
            return new InMemoryFront(JsonConvert.DeserializeObject<Catalogue>(File.ReadAllText(catalogueFile)));
        }

        /// <summary>Makes this front the one the plugin sees through <see cref="PluginContext"/>.</summary>
        public void Install(ILog log)
        {
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Log = log;
        }

        public IObservable<(IOrder order, IOperationService os)> BeforeOrderBill => _beforeBill;
        public IObservable<IOrder> OrderChanged => _orderChanged;

        // --- the cashier's own acts (not plugin calls: no licence needed) ------------------------------

        /// <summary>The cashier bills an open order: BeforeOrderBill, then status Bill.</summary>
        public IOrder CashierBill(Guid orderId)
        {
            lock (_gate)
            {
                var order = OpenOrder(orderId);
                _beforeBill.OnNext((order, this));
                order.Status = OrderStatus.Bill;
                return Changed(order);
            }
        }

        /// <summary>The cashier takes payment of the result sum in a payment type of the kind (Cash by default)
        /// and the order closes, and with it its reserve.</summary>
        public IOrder CashierPay(Guid orderId, string paymentKind)
        {
            lock (_gate)
            {
                var order = FindOrder(orderId);
                if (order.Status != OrderStatus.New && order.Status != OrderStatus.Bill)
                {
                    throw new InvalidOperationException($"order {order.Number} is {order.Status}: nothing to pay");
                }
                var kind = string.IsNullOrWhiteSpace(paymentKind) ? PaymentTypeKind.Cash : (PaymentTypeKind)Enum.Parse(typeof(PaymentTypeKind), paymentKind, true);
                var type = _catalogue.PaymentTypes.FirstOrDefault(p => p.IsEnabled && p.Kind == kind)
                    ?? throw new InvalidOperationException($"no enabled {kind} payment type");
                order.Payments = Append(order.Payments, new PaymentItem { Type = type, Sum = order.ResultSum, Status = PaymentItemStatus.Processed });
                order.Status = OrderStatus.Closed;
                order.CloseTime = DateTime.Now;
                var reserve = _reserves.FirstOrDefault(r => r.Id == order.ReserveId);
                if (reserve != null)
                {
                    reserve.Status = ReserveStatus.Closed;
                }
                return Changed(order);
            }
        }

        // --- catalogue ---------------------------------------------------------------------------------

        public ICredentials GetDefaultCredentials() => DefaultUser;

        public ICredentials AuthenticateByPin(string pin)
        {
            return _catalogue.Users.FirstOrDefault(u => u.Pin == pin) ?? throw new InvalidOperationException("no user has this PIN");
        }

        public ITerminal GetHostTerminal() => new Terminal { Id = _catalogue.TerminalId };
        public IReadOnlyList<IRestaurantSection> GetHostTerminalRestaurantSections() => _catalogue.Sections;
        public IReadOnlyList<IDiscountType> GetDiscountTypes() => _catalogue.DiscountTypes;
        public IReadOnlyList<IPaymentType> GetPaymentTypes() => _catalogue.PaymentTypes;
        public IReadOnlyList<IProduct> GetActiveProducts() => _catalogue.Products;
        public IReadOnlyList<IRemovalType> GetActiveRemovalTypes() => _catalogue.RemovalTypes;

        private IEnumerable<Table> AllTables() => _catalogue.Sections.SelectMany(s => s.Tables);

        // --- reading -----------------------------------------------------------------------------------

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeClosed = false)
        {
            lock (_gate)
            {
                return _orders.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && (includeClosed || o.Status != OrderStatus.Closed)).ToList();
            }
        }

        public IOrder GetOrderById(Guid orderId)
        {
            lock (_gate) return FindOrder(orderId);
        }

        public IReadOnlyList<IReserve> GetReserves()
        {
            lock (_gate) return _reserves.ToList();
        }

        public IReserve GetReserveById(Guid reserveId)
        {
            lock (_gate) return FindReserve(reserveId);
        }

        public IReserve TryGetReserveById(Guid reserveId)
        {
            lock (_gate) return _reserves.FirstOrDefault(r => r.Id == reserveId);
        }

        // --- changes -----------------------------------------------------------------------------------

        public IEditSession CreateEditSession() => new EditSession();

        /// <summary>
        /// The credentials are not checked in this stub, while iikoFront checks the user's rights
        /// for the changes.
        /// </summary>
        public IEditSessionResult SubmitChanges(IEditSession session, ICredentials credentials)
        {
            lock (_gate)
            {
                var touched = new List<Order>();
                foreach (var change in ((EditSession)session).Changes)
                {
                    var order = change(this);
                    if (order != null && !touched.Contains(order)) touched.Add(order);
                }
                touched.ForEach(o => Changed(o));
                return new EditSessionResult(this);
            }
        }

        /// <summary>
        /// Printing in this stub only stamps PrintTime on the named items and sends nothing to a
        /// printer, unlike iikoFront, which service-prints them.
        /// </summary>
        public void PrintOrderItems(IOrder order, IEnumerable<IOrderCookingItem> items, ICredentials credentials)
        {
            lock (_gate)
            {
                var o = FindOrder(order.Id);
                foreach (var item in ItemsOf(o, items))
                {
                    item.PrintTime = DateTime.Now;
                }
                Changed(o);
            }
        }

        public void DeletePrintedOrderItems(string comment, WriteoffOptions options, IOrder order, IEnumerable<IOrderRootItem> items, ICredentials credentials)
        {
            lock (_gate)
            {
                if (options?.RemovalType == null) throw new InvalidOperationException("a removal type is required");
                var o = FindOrder(order.Id);
                var printed = ItemsOf(o, items);
                if (printed.Any(i => !i.PrintTime.HasValue)) throw new InvalidOperationException("only printed items can be written off");
                printed.ForEach(i => i.Deleted = true);
                Changed(o);
            }
        }

        public string BillOrder(IOrder order, int tapeWidth, ICredentials credentials) => throw NotLicensed(nameof(BillOrder));

        public void AddPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials, string comment, string externalId)
        {
            throw NotLicensed(nameof(AddPaymentItem));
        }

        public void PayOrder(IOrder order, bool printCheque, ICredentials credentials, ChequeAdditionalInfo chequeInfo) => throw NotLicensed(nameof(PayOrder));

        public void CancelBill(IOrder order, ICredentials credentials)
        {
            lock (_gate)
            {
                var o = FindOrder(order.Id);
                if (o.Status != OrderStatus.Bill) throw new InvalidOperationException($"order {o.Number} is {o.Status}, not billed");
                o.Status = OrderStatus.New;
                Changed(o);
            }
        }

        public void DeleteOrder(IOrder order, ICredentials credentials)
        {
            lock (_gate)
            {
                Delete(FindOrder(order.Id));
            }
        }

        /// <summary>Closes the reserve; its order, when it has one still open, is deleted with it.</summary>
        public void CancelReserve(IReserve reserve, ReserveCancelReason reason, ICredentials credentials)
        {
            lock (_gate)
            {
                var r = FindReserve(reserve.Id);
                if (r.Status == ReserveStatus.Closed) throw new InvalidOperationException($"reserve {r.Id} is closed");
                var order = r.Order as Order;
                if (order != null && order.Status != OrderStatus.Deleted)
                {
                    Delete(order);
                }
                r.Status = ReserveStatus.Closed;
            }
        }

        // --- what the edit session's changes do (under the gate) ---------------------------------------

        internal Order NewReserve(Guid reserveId, IEnumerable<ITable> tables)
        {
            if (_reserves.Any(r => r.Id == reserveId)) throw new InvalidOperationException($"reserve {reserveId} exists");
            _reserves.Add(new Reserve { Id = reserveId, Tables = tables.ToArray() });
            return null;
        }

        internal Order ChangeReserve(IReserveStub reserve, Action<Reserve> change)
        {
            change(FindReserve(reserve.Id));
            return null;
        }

        internal Order ReopenReserve(IReserveStub reserve)
        {
            var r = FindReserve(reserve.Id);
            if (r.Status != ReserveStatus.Closed) throw new InvalidOperationException($"reserve {r.Id} is not closed");
            r.Status = ReserveStatus.New;
            return null;
        }

        internal Order ActivateReserve(IReserveStub reserve, Guid orderId)
        {
            var r = FindReserve(reserve.Id);
            if (r.Status == ReserveStatus.Closed) throw new InvalidOperationException($"reserve {r.Id} is closed");
            if (r.Order is Order bound && bound.Status != OrderStatus.Deleted) throw new InvalidOperationException($"reserve {r.Id} already has order {bound.Number}");
            var order = NewOrder(orderId, r.Tables);
            order.ReserveId = r.Id;
            r.Order = order;
            r.Status = ReserveStatus.Started;
            return order;
        }

        internal Order NewOrder(Guid orderId, IReadOnlyList<ITable> tables)
        {
            var order = new Order { Id = orderId, Number = ++_lastNumber, Tables = tables, OpenTime = DateTime.Now };
            _orders.Add(order);
            return order;
        }

        /// <summary>An order that is still open (status New): only such an order takes items and discounts.</summary>
        internal Order OpenOrder(Guid orderId)
        {
            var order = FindOrder(orderId);
            if (order.Status != OrderStatus.New) throw new InvalidOperationException($"order {order.Number} is {order.Status}, not open");
            return order;
        }

        internal DiscountType DiscountTypeOf(IDiscountType type, bool flexible)
        {
            var found = _catalogue.DiscountTypes.FirstOrDefault(t => t.Id == type.Id && t.IsActive && !t.Deleted)
                ?? throw new InvalidOperationException($"discount type '{type.Name}' is not active");
            if (found.DiscountByFlexibleSum != flexible)
            {
                throw new InvalidOperationException($"discount type '{found.Name}' " + (flexible ? "has its own percent" : "needs a sum"));
            }
            return found;
        }

        internal Order FindOrder(Guid orderId)
        {
            return _orders.FirstOrDefault(o => o.Id == orderId) ?? throw new InvalidOperationException($"order {orderId} not found");
        }

        private Reserve FindReserve(Guid reserveId)
        {
            return _reserves.FirstOrDefault(r => r.Id == reserveId) ?? throw new InvalidOperationException($"reserve {reserveId} not found");
        }

        private static List<ProductItem> ItemsOf(Order order, IEnumerable<IOrderRootItem> items)
        {
            return items.Select(i => order.Items.OfType<ProductItem>().FirstOrDefault(x => x.Id == i.Id && !x.Deleted)
                ?? throw new InvalidOperationException($"item {i.Id} is not on order {order.Number}")).ToList();
        }

        private void Delete(Order order)
        {
            if (order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted) throw new InvalidOperationException($"order {order.Number} is {order.Status}");
            if (order.Items.Any(i => !i.Deleted && i.PrintTime.HasValue)) throw new InvalidOperationException($"order {order.Number} has printed items: write them off first");
            order.Status = OrderStatus.Deleted;
            Changed(order);
        }

        private Order Changed(Order order)
        {
            _orderChanged.OnNext(order);
            return order;
        }

        internal static T[] Append<T>(IReadOnlyList<T> list, T item) => list.Concat(new[] { item }).ToArray();

        private static Exception NotLicensed(string operation)
        {
            return new UnauthorizedAccessException($"{operation} is not licensed for plugins on this front");
        }
    }
}
