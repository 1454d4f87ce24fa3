// Stand-in for iikoFront itself: the entities, catalogue and edit session of the in-memory front.
// Lists are replaced, never changed in place, so a reader always holds a whole list.
using System;
using System.Collections.Generic;
using System.Linq;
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
    /// Plain entities of the in-memory front, filled from the catalogue JSON or built by
    /// InMemoryFront, plus the edit session and its result. The session queues each call as a
    /// change that runs later against the front, and the result reads reserves and orders back by
    /// id. Sums are worked out on each read: FullSum adds price times amount over items not
    /// deleted. A percent discount rounds to two places away from zero, so 10 percent of 900 gives
    /// 90 and ResultSum 810. A flexible sum is capped at FullSum, and ResultSum never drops below
    /// 0.
    /// </summary>
    internal sealed class Catalogue
    {
        public Guid TerminalId { get; set; }
        public List<Section> Sections { get; set; } = new List<Section>();
        public List<Product> Products { get; set; } = new List<Product>();
        public List<DiscountType> DiscountTypes { get; set; } = new List<DiscountType>();
        public List<PaymentType> PaymentTypes { get; set; } = new List<PaymentType>();
        public List<RemovalType> RemovalTypes { get; set; } = new List<RemovalType>();
        public List<User> Users { get; set; } = new List<User>();
        public List<ReserveSeed> Reserves { get; set; } = new List<ReserveSeed>();
    }

    internal sealed class ReserveSeed
    {
        public Guid Id { get; set; }
        public Guid ExternalId { get; set; }
        public int TableNumber { get; set; }
        public string Comment { get; set; }
    }

    internal sealed class User : ICredentials
    {
        public string Name { get; set; }
        public string Pin { get; set; }
    }

    internal sealed class Terminal : ITerminal
    {
        public Guid Id { get; set; }
    }

    internal sealed class Section : IRestaurantSection
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<Table> Tables { get; set; } = new List<Table>();
        IReadOnlyList<ITable> IRestaurantSection.Tables => Tables;
    }

    internal sealed class Table : ITable
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; } = true;
    }

    internal sealed class Product : IProduct
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public ProductType Type { get; set; }
    }

    internal sealed class DiscountType : IDiscountType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; } = true;
        public bool Deleted { get; set; }
        public bool DiscountByFlexibleSum { get; set; }
        /// <summary>The type's own percent (types that are not by flexible sum).</summary>
        public decimal Percent { get; set; }
    }

    internal sealed class PaymentType : IPaymentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
        public bool IsEnabled { get; set; } = true;
    }

    internal sealed class RemovalType : IRemovalType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    internal sealed class Reserve : IReserve
    {
        public Guid Id { get; set; }
        public Guid ExternalId { get; set; }
        public ReserveStatus Status { get; set; }
        public string Comment { get; set; }
        public int GuestsCount { get; set; }
        public IOrderStub Order { get; set; }
        public IReadOnlyList<ITable> Tables { get; set; }
    }

    internal sealed class Order : IOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public string ExternalNumber { get; set; }
        public Guid? ReserveId { get; set; }
        public IReadOnlyList<ITable> Tables { get; set; }
        public IReadOnlyList<IOrderGuestItem> Guests { get; set; } = new IOrderGuestItem[0];
        public IReadOnlyList<IOrderRootItem> Items { get; set; } = new IOrderRootItem[0];
        public IReadOnlyList<IAppliedDiscount> AppliedDiscounts { get; set; } = new IAppliedDiscount[0];
        public IReadOnlyList<IPaymentItem> Payments { get; set; } = new IPaymentItem[0];
        public DateTime OpenTime { get; set; }
        public DateTime? CloseTime { get; set; }

        public decimal FullSum => Items.OfType<ProductItem>().Where(i => !i.Deleted).Sum(i => i.Price * i.Amount);
        public decimal ResultSum => Math.Max(0m, FullSum - AppliedDiscounts.Sum(d => d.DiscountSum));
    }

    internal sealed class Guest : IOrderGuestItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    internal sealed class ProductItem : IOrderCookingItem
    {
        public Guid Id { get; set; }
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public bool Deleted { get; set; }
        public DateTime? PrintTime { get; set; }
    }

    /// <summary>A discount on an order: a flexible sum (never above the order's sum) or the type's percent.</summary>
    internal sealed class AppliedDiscount : IAppliedDiscount, IDiscountItem
    {
        public Order Order { get; set; }
        public DiscountType Type { get; set; }
        public decimal? Sum { get; set; }

        public IDiscountItem Discount => this;
        public IDiscountType DiscountType => Type;
        public decimal DiscountSum => Sum.HasValue
            ? Math.Min(Sum.Value, Order.FullSum)
            : Math.Round(Order.FullSum * Type.Percent / 100m, 2, MidpointRounding.AwayFromZero);
    }

    internal sealed class PaymentItem : IPaymentItem
    {
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public PaymentItemStatus Status { get; set; }
    }

    internal sealed class Stub : IClientStub, IReserveStub, IOrderStub
    {
        public Stub(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }
    }

    /// <summary>Collects changes; each returns the order it touched, if any.</summary>
    internal sealed class EditSession : IEditSession
    {
        internal readonly List<Func<InMemoryFront, Order>> Changes = new List<Func<InMemoryFront, Order>>();

        private T Add<T>(T stub, Func<InMemoryFront, Order> change)
        {
            Changes.Add(change);
            return stub;
        }

        /// <summary>A change of one order; items and discounts need it open (status New).</summary>
        private void Change(IOrderStub order, Action<Order> change, bool open = false)
        {
            Changes.Add(f =>
            {
                var o = open ? f.OpenOrder(order.Id) : f.FindOrder(order.Id);
                change(o);
                return o;
            });
        }

        /// <summary>
        /// In this stub CreateClient keeps nothing: the name, phones, email and birthday are
        /// ignored and only a stub with the given id comes back, while iikoFront creates the
        /// client.
        /// </summary>
        public IClientStub CreateClient(Guid id, string name, IEnumerable<PhoneDto> phones, string email, DateTime? birthday) => new Stub(id);

        /// <summary>
        /// The estimated start time, activity type and client are ignored in this stub, while
        /// iikoFront keeps them on the reserve.
        /// </summary>
        public IReserveStub CreateReserve(DateTime estimatedStartTime, string activityType, IClientStub client, IEnumerable<ITable> tables, Guid reserveId)
        {
            return Add(new Stub(reserveId), f => f.NewReserve(reserveId, tables));
        }

        public void ChangeReserveGuestsCount(int guestsCount, IReserveStub reserve) => Changes.Add(f => f.ChangeReserve(reserve, r => r.GuestsCount = guestsCount));
        public void ChangeReserveComment(string comment, IReserveStub reserve) => Changes.Add(f => f.ChangeReserve(reserve, r => r.Comment = comment));
        public void ReopenReserve(IReserveStub reserve) => Changes.Add(f => f.ReopenReserve(reserve));

        public IOrderStub ActivateReserveAndBindToOrder(IReserveStub reserve)
        {
            var id = Guid.NewGuid();
            return Add(new Stub(id), f => f.ActivateReserve(reserve, id));
        }

        public IOrderStub CreateOrder(ITable table)
        {
            var id = Guid.NewGuid();
            return Add(new Stub(id), f => f.NewOrder(id, new[] { table }));
        }

        public void AddOrderGuest(string name, IOrderStub order)
        {
            Change(order, o => o.Guests = InMemoryFront.Append(o.Guests, new Guest { Id = Guid.NewGuid(), Name = name }));
        }

        public void ChangeOrderExternalNumber(string externalNumber, IOrderStub order) => Change(order, o => o.ExternalNumber = externalNumber);

        /// <summary>
        /// The guest, size name, course and comment are ignored in this stub, which keeps only the
        /// amount and the product's catalogue price, while iikoFront puts the item on that guest
        /// with its course and comment.
        /// </summary>
        public void AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuestItem guest, string sizeName, OrderItemCourse course, string comment)
        {
            Change(order, o =>
            {
                if (amount <= 0) throw new InvalidOperationException("an item needs a positive amount");
                o.Items = InMemoryFront.Append(o.Items, new ProductItem { Id = Guid.NewGuid(), Product = product, Amount = amount, Price = product.Price });
            }, open: true);
        }

        public void AddDiscount(IDiscountType discountType, IOrderStub order) => AddDiscount(discountType, false, null, order);

        public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrderStub order) => AddDiscount(discountType, true, sum, order);

        private void AddDiscount(IDiscountType discountType, bool flexible, decimal? sum, IOrderStub order)
        {
            Changes.Add(f =>
            {
                var o = f.OpenOrder(order.Id);
                o.AppliedDiscounts = InMemoryFront.Append(o.AppliedDiscounts, new AppliedDiscount { Order = o, Type = f.DiscountTypeOf(discountType, flexible), Sum = sum });
                return o;
            });
        }

        public void DeleteDiscount(IDiscountItem discount, IOrderStub order)
        {
            Change(order, o =>
            {
                if (!o.AppliedDiscounts.Any(d => d.Discount == discount)) throw new InvalidOperationException($"the discount is not on order {o.Number}");
                o.AppliedDiscounts = o.AppliedDiscounts.Where(d => d.Discount != discount).ToArray();
            }, open: true);
        }
    }

    internal sealed class EditSessionResult : IEditSessionResult
    {
        private readonly InMemoryFront _front;

        public EditSessionResult(InMemoryFront front)
        {
            _front = front;
        }

        public IReserve Get(IReserveStub reserve) => _front.GetReserveById(reserve.Id);
        public IOrder Get(IOrderStub order) => _front.GetOrderById(order.Id);
    }
}
