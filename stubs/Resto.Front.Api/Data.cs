// Stand-in for iikoFront's plugin API (Resto.Front.Api): the entities and enums that Telvovio.Front.Plugin
// reads, in the namespaces it imports, with only the members it reads.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        Guid Id { get; }
        string Name { get; }
        IReadOnlyList<ITable> Tables { get; }
    }

    public interface ITable
    {
        Guid Id { get; }
        int Number { get; }
        string Name { get; }
        bool IsActive { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public enum ProductType { Dish, Goods, Service, Modifier }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        decimal Price { get; }
        ProductType Type { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind { Cash, Card, Credit, Writeoff }

    public enum PaymentItemStatus { New, Processed }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
        bool IsEnabled { get; }
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
        PaymentItemStatus Status { get; }
    }

    public interface IPaymentItemAdditionalData
    {
    }

    public sealed class ChequeAdditionalInfo
    {
        public ChequeAdditionalInfo(bool needReceipt, string email, string phone, string settlementPlace, string buyerName, bool sendElectronically)
        {
        }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }

    public enum OrderItemCourse { Vip, First, Second, Third, Fourth }

    public interface IOrder : IOrderStub
    {
        int Number { get; }
        OrderStatus Status { get; }
        string ExternalNumber { get; }
        Guid? ReserveId { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IOrderGuestItem> Guests { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IAppliedDiscount> AppliedDiscounts { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
    }

    public interface IOrderGuestItem
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IOrderRootItem
    {
        Guid Id { get; }
        bool Deleted { get; }
        DateTime? PrintTime { get; }
    }

    public interface IOrderCookingItem : IOrderRootItem
    {
    }

    public interface IDiscountType
    {
        Guid Id { get; }
        string Name { get; }
        bool IsActive { get; }
        bool Deleted { get; }
        bool DiscountByFlexibleSum { get; }
    }

    /// <summary>A discount as it stands on an order.</summary>
    public interface IDiscountItem
    {
        IDiscountType DiscountType { get; }
    }

    public interface IAppliedDiscount
    {
        IDiscountItem Discount { get; }
        decimal DiscountSum { get; }
    }

    public interface IRemovalType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public sealed class WriteoffOptions
    {
        private WriteoffOptions(IRemovalType removalType)
        {
            RemovalType = removalType;
        }

        public IRemovalType RemovalType { get; }

        public static WriteoffOptions WithoutWriteoff(IRemovalType removalType) => new WriteoffOptions(removalType);
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public enum ReserveStatus { New, Started, Closed }

    public enum ReserveCancelReason { ClientNotAppeared, ClientRefused, Other }

    public interface IReserve : IReserveStub
    {
        Guid ExternalId { get; }
        ReserveStatus Status { get; }
        string Comment { get; }
        IOrderStub Order { get; }
        IReadOnlyList<ITable> Tables { get; }
    }

    public sealed class PhoneDto
    {
        public string PhoneValue { get; set; }
        public bool IsMain { get; set; }
    }
}
