// Stand-in for iikoFront's plugin API (Resto.Front.Api): edit sessions, entity stubs and the operation
// extensions, with only the members that Telvovio.Front.Plugin calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Editors.Stubs
{
    /// <summary>An entity that exists, or one that an edit session will create.</summary>
    public interface IEntityStub
    {
        Guid Id { get; }
    }

    public interface IClientStub : IEntityStub
    {
    }

    public interface IReserveStub : IEntityStub
    {
    }

    public interface IOrderStub : IEntityStub
    {
    }
}

namespace Resto.Front.Api.Editors
{
    /// <summary>Changes collected here take effect together on <see cref="IOperationService.SubmitChanges"/>.</summary>
    public interface IEditSession
    {
        IClientStub CreateClient(Guid id, string name, IEnumerable<PhoneDto> phones, string email, DateTime? birthday);
        IReserveStub CreateReserve(DateTime estimatedStartTime, string activityType, IClientStub client, IEnumerable<ITable> tables, Guid reserveId);
        void ChangeReserveGuestsCount(int guestsCount, IReserveStub reserve);
        void ChangeReserveComment(string comment, IReserveStub reserve);
        void ReopenReserve(IReserveStub reserve);
        IOrderStub ActivateReserveAndBindToOrder(IReserveStub reserve);
        IOrderStub CreateOrder(ITable table);
        void AddOrderGuest(string name, IOrderStub order);
        void ChangeOrderExternalNumber(string externalNumber, IOrderStub order);
        void AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuestItem guest, string sizeName, OrderItemCourse course, string comment);
        void AddDiscount(IDiscountType discountType, IOrderStub order);
        void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrderStub order);
        void DeleteDiscount(IDiscountItem discount, IOrderStub order);
    }

    public interface IEditSessionResult
    {
        IReserve Get(IReserveStub reserve);
        IOrder Get(IOrderStub order);
    }
}

namespace Resto.Front.Api.Extensions
{
    /// <summary>One-change edit sessions for the discount calls.</summary>
    public static class OperationServiceExtensions
    {
        public static void AddDiscount(this IOperationService os, IDiscountType discountType, IOrder order, ICredentials credentials)
        {
            Submit(os, credentials, s => s.AddDiscount(discountType, order));
        }

        public static void AddFlexibleSumDiscount(this IOperationService os, decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials)
        {
            Submit(os, credentials, s => s.AddFlexibleSumDiscount(sum, discountType, order));
        }

        public static void DeleteDiscount(this IOperationService os, IDiscountItem discount, IOrder order, ICredentials credentials)
        {
            Submit(os, credentials, s => s.DeleteDiscount(discount, order));
        }

        private static void Submit(IOperationService os, ICredentials credentials, Action<IEditSession> change)
        {
            var session = os.CreateEditSession();
            change(session);
            os.SubmitChanges(session, credentials);
        }
    }
}
