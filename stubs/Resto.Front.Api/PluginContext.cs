// Stand-in for the host program's plug-in context: the log that plug-ins write to and the
// payment systems that they register.
using System.Collections.Generic;

namespace Resto.Front.Api
{
    public static class PluginContext
    {
        public static Log Log { get; } = new Log();

        public static List<IPaymentSystem> PaymentSystems { get; } = new List<IPaymentSystem>();

        public static void RegisterPaymentSystem(IPaymentSystem paymentSystem)
        {
            PaymentSystems.Add(paymentSystem);
        }

        public static void UnregisterPaymentSystem(IPaymentSystem paymentSystem)
        {
            PaymentSystems.Remove(paymentSystem);
        }
    }
}
