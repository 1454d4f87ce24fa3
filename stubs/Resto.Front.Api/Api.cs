// Stand-in for iikoFront's plugin API (Resto.Front.Api): the plugin entry points, the host's log and
// notifications, and the operation service, with only the members that Telvovio.Front.Plugin calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;

namespace Resto.Front.Api
{
    /// <summary>What the host creates on load and disposes on unload.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface INotificationService
    {
        /// <summary>Raised when the cashier bills an order, before the order turns to Bill.</summary>
        IObservable<(IOrder order, IOperationService os)> BeforeOrderBill { get; }

        /// <summary>Raised after every change of an order.</summary>
        IObservable<IOrder> OrderChanged { get; }
    }

    /// <summary>Set by the host before it creates the plugin.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
    }

    public interface IOperationService
    {
        ICredentials GetDefaultCredentials();
        ICredentials AuthenticateByPin(string pin);
        ITerminal GetHostTerminal();
        IReadOnlyList<IRestaurantSection> GetHostTerminalRestaurantSections();
        IReadOnlyList<IDiscountType> GetDiscountTypes();
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IReadOnlyList<IProduct> GetActiveProducts();
        IReadOnlyList<IRemovalType> GetActiveRemovalTypes();

        IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeClosed = false);
        /// <summary>Throws when there is no such order.</summary>
        IOrder GetOrderById(Guid orderId);
        IReadOnlyList<IReserve> GetReserves();
        /// <summary>Throws when there is no such reserve.</summary>
        IReserve GetReserveById(Guid reserveId);
        /// <summary>Null when there is no such reserve.</summary>
        IReserve TryGetReserveById(Guid reserveId);

        IEditSession CreateEditSession();
        IEditSessionResult SubmitChanges(IEditSession session, ICredentials credentials);

        void PrintOrderItems(IOrder order, IEnumerable<IOrderCookingItem> items, ICredentials credentials);
        void DeletePrintedOrderItems(string comment, WriteoffOptions options, IOrder order, IEnumerable<IOrderRootItem> items, ICredentials credentials);
        string BillOrder(IOrder order, int tapeWidth, ICredentials credentials);
        void CancelBill(IOrder order, ICredentials credentials);
        void AddPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials, string comment, string externalId);
        void PayOrder(IOrder order, bool printCheque, ICredentials credentials, ChequeAdditionalInfo chequeInfo);
        void DeleteOrder(IOrder order, ICredentials credentials);
        void CancelReserve(IReserve reserve, ReserveCancelReason reason, ICredentials credentials);
    }
}
