using Resto.Front.Api.DojoPayAtCounterPlugin.Api;
using Resto.Front.Api.Exceptions;
using System;
using System.Linq;

namespace Resto.Front.Api.DojoPayAtCounterPlugin
{
    /// <summary>
    /// The payment system that the host calls: pays and refunds on the first available terminal.
    /// Sums are sent in the currency's smallest unit, so 12.34 is 1234. The host's calls are not
    /// async, so each waits for its API call.
    /// </summary>
    internal class DojoPaymentProcessor(ApiClient apiClient) : IPaymentSystem
    {
        public string Key => "DojoPayAtCounter";

        public string Name => "Dojo Pay at Counter";

        public PaymentResult Pay(decimal sum, Guid transactionId)
        {
            var payment = apiClient.CreatePayment(GetTerminalId(), transactionId.ToString(), (int)(sum * 100)).GetAwaiter().GetResult().Params
                ?? throw new PaymentActionFailedException("DojoPayAtCounter: the payment returned no result", false);
            return new PaymentResult { PaymentId = payment.PaymentId, TerminalId = payment.TerminalId, Amount = payment.BaseCapturedAmount, Status = payment.CardPresentPaymentStatus };
        }

        public PaymentResult ReturnPayment(decimal sum, Guid transactionId)
        {
            var refund = apiClient.Refund(GetTerminalId(), transactionId.ToString(), (int)(sum * 100)).GetAwaiter().GetResult().Params
                ?? throw new PaymentActionFailedException("DojoPayAtCounter: the refund returned no result", false);
            return new PaymentResult { PaymentId = refund.PaymentId, TerminalId = refund.TerminalId, Amount = refund.BaseAmount, Status = refund.CardPresentPaymentStatus };
        }

        private string GetTerminalId()
        {
            return apiClient.GetTerminals().GetAwaiter().GetResult().Result?.FirstOrDefault()?.TerminalId
                ?? throw new PaymentActionFailedException("DojoPayAtCounter: no available terminal", false);
        }
    }
}
