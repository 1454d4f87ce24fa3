// Stand-in for iikoFront's host part: loads the plugin the way iikoFront does (in an AppDomain whose
// configuration file is the plugin's settings, creating the plugin assembly's IFrontPlugin), with the
// in-memory front behind it, then reads the cashier's lines from stdin:
//   bill <orderId>                the cashier's bill (BeforeOrderBill, then status Bill)
//   pay <orderId> [paymentKind]   the cashier's payment of the result sum (Cash by default); the order closes
//   quit                          unloads the plugin (so does the end of input)
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace FrontHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || !File.Exists(args[0]) || !File.Exists(args[1]))
            {
                Console.Error.WriteLine("usage: FrontHost.exe <plugin .dll.config> <front.json>");
                return 2;
            }
            if (AppDomain.CurrentDomain.IsDefaultAppDomain())
            {
                var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = Path.GetFullPath(args[0]) };
                var domain = AppDomain.CreateDomain("plugin", null, setup);
                return domain.ExecuteAssembly(Assembly.GetExecutingAssembly().Location, args);
            }

            var front = InMemoryFront.Load(args[1]);
            front.Install(new FrontLog(Console.Out));
            foreach (var reserve in front.GetReserves())
            {
                Console.WriteLine($"reserve {reserve.Id} externalId={reserve.ExternalId} table {reserve.Tables.First().Number} \"{reserve.Comment}\"");
            }

            var pluginType = Assembly.Load("Telvovio.Front.Plugin").GetExportedTypes().Single(t => typeof(IFrontPlugin).IsAssignableFrom(t));
            var plugin = (IFrontPlugin)Activator.CreateInstance(pluginType);
            Console.WriteLine("ready: bill <orderId> | pay <orderId> [paymentKind] | quit");

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (words.Length >= 2 && words[0] == "bill")
                    {
                        Print(front.CashierBill(Guid.Parse(words[1])));
                    }
                    else if (words.Length >= 2 && words[0] == "pay")
                    {
                        Print(front.CashierPay(Guid.Parse(words[1]), words.ElementAtOrDefault(2)));
                    }
                    else if (words.Length > 0)
                    {
                        Console.WriteLine("unknown line: " + line);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("refused: " + ex.Message);
                }
            }

            plugin.Dispose();
            Console.WriteLine("plugin unloaded");
            return 0;
        }

        private static void Print(IOrder o)
        {
            var discounts = o.AppliedDiscounts.Select(d => $"{d.Discount.DiscountType.Name} -{d.DiscountSum:0.00}");
            var payments = o.Payments.Select(p => $"{p.Type.Name} {p.Sum:0.00}");
            Console.WriteLine($"order {o.Id} #{o.Number} {o.Status}: sum {o.FullSum:0.00}, discounts [{string.Join(", ", discounts)}], " +
                              $"to pay {o.ResultSum:0.00}, payments [{string.Join(", ", payments)}]");
        }
    }
}
