using System.Linq;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Telvovio.Front.Plugin.Tests
{
    /// <summary>Job 2: the reservation discount on the cashier's bill of an order opened from a reserve.</summary>
    public class DiscountTests
    {
        [Fact]
        public void CashiersBillGetsTheMirrorsDiscount()
        {
            using (var stand = new Stand())
            {
                stand.PutTerms(new { posReserveRef = Stand.SeededRef, discountEligible = true, discountPercent = 15 });
                var order = stand.Bill(stand.OpenOrder());

                Assert.Equal(OrderStatus.Bill, order.Status);
                Assert.Equal(135m, order.AppliedDiscounts.Single().DiscountSum);
                Assert.Equal(765m, order.ResultSum);
            }
        }
    }
}
