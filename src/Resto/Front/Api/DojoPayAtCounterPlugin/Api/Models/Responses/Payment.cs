/*
 * Params of a RecordPayment notification, the final outcome of a card payment. GetApiNotifications
 * reads paymentSuccessful to decide between returning and throwing. The other fields reach the
 * caller of CreatePayment unchanged inside RequestModel<Payment>.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.DojoPayAtCounterPlugin.Api.Models.Responses
{
    internal class Payment
    {
        /// <summary>
        /// Timestamps such as this and expiresAt are kept as the raw strings from the JSON and are
        /// not parsed.
        /// </summary>
        [JsonProperty("attemptedAt")]
        public string AttemptedAt { get; set; }

        [JsonProperty("baseCapturedAmount")]
        public int BaseCapturedAmount { get; set; }

        [JsonProperty("baseHeldAmount")]
        public int BaseHeldAmount { get; set; }

        [JsonProperty("cashbackCapturedAmount")]
        public int CashbackCapturedAmount { get; set; }

        [JsonProperty("gratuityCapturedAmount")]
        public int GratuityCapturedAmount { get; set; }

        [JsonProperty("captureMode")]
        public string CaptureMode { get; set; }

        [JsonProperty("cardPresentPaymentStatus")]
        public string CardPresentPaymentStatus { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; }

        [JsonProperty("expiresAt")]
        public string ExpiresAt { get; set; }

        [JsonProperty("paymentId")]
        public string PaymentId { get; set; }

        /// <summary>
        /// If the field is missing, it stays false, and GetApiNotifications then treats the payment
        /// as failed.
        /// </summary>
        [JsonProperty("paymentSuccessful")]
        public bool PaymentSuccessful { get; set; }

        [JsonProperty("terminalId")]
        public string TerminalId { get; set; }
    }
}
