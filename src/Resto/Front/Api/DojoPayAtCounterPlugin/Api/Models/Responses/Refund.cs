/*
 * Params of a RecordRefund notification. GetApiNotifications reads refundSuccessful: when it is
 * false, cardPresentPaymentStatus goes into the exception message. Otherwise the whole object is
 * returned to the caller of Refund.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.DojoPayAtCounterPlugin.Api.Models.Responses
{
    internal class Refund
    {
        [JsonProperty("attemptedAt")]
        public string AttemptedAt { get; set; }

        [JsonProperty("baseAmount")]
        public int BaseAmount { get; set; }

        [JsonProperty("gratuityAmount")]
        public int GratuityAmount { get; set; }

        [JsonProperty("cardPresentPaymentStatus")]
        public string CardPresentPaymentStatus { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; }

        [JsonProperty("merchantId")]
        public string MerchantId { get; set; }

        /// <summary>
        /// A missing field leaves this false, so the refund counts as failed.
        /// </summary>
        [JsonProperty("refundSuccessful")]
        public bool RefundSuccessful { get; set; }

        [JsonProperty("paymentId")]
        public string PaymentId { get; set; }

        [JsonProperty("terminalId")]
        public string TerminalId { get; set; }
    }
}
