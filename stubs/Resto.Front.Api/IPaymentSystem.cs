// Stand-in for the host program's payment-system interface: what the host calls when a cashier
// pays or returns a sum with a payment system that a plug-in registered.
using System;

namespace Resto.Front.Api
{
    public interface IPaymentSystem
    {
        string Key { get; }

        string Name { get; }

        PaymentResult Pay(decimal sum, Guid transactionId);

        PaymentResult ReturnPayment(decimal sum, Guid transactionId);
    }
}
