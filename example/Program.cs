using Resto.Front.Api;
using Resto.Front.Api.Exceptions;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Example
{
    /// <summary>
    /// Does the host's part: loads the plug-in from its assembly, pays or refunds with the payment
    /// system that it registers, and disposes it.
    /// Usage: Example.exe pay SUM | Example.exe refund PAYMENT-ID SUM
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resto.Front.Api.DojoPayAtCounterPlugin.dll"));
            using var plugin = (IPlugin)Activator.CreateInstance(assembly.GetTypes().Single(t => typeof(IPlugin).IsAssignableFrom(t)));
            var paymentSystem = PluginContext.PaymentSystems.Single();
            try
            {
                var result = args[0] == "pay"
                    ? paymentSystem.Pay(decimal.Parse(args[1], CultureInfo.InvariantCulture), Guid.NewGuid())
                    : paymentSystem.ReturnPayment(decimal.Parse(args[2], CultureInfo.InvariantCulture), Guid.Parse(args[1]));
                Console.WriteLine($"{paymentSystem.Name} {args[0]}: payment {result.PaymentId}, terminal {result.TerminalId}, amount {result.Amount}, status {result.Status}");
                return 0;
            }
            catch (PaymentActionFailedException ex)
            {
                Console.WriteLine($"{paymentSystem.Name} {args[0]} failed: {ex.Message}");
                return 1;
            }
        }
    }
}
