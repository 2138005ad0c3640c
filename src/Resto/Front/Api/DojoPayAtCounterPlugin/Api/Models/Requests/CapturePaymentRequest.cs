/*
 * Envelope and params for a CapturePayment call carrying a base amount and payment id;
 * gratuityAmount has only a getter returning 0, so it is always sent as 0.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.DojoPayAtCounterPlugin.Api.Models.Requests
{
    internal class CapturePaymentRequestParams
    {
        [JsonProperty("baseAmount")]
        public int BaseAmount { get; set; }

        [JsonProperty("gratuityAmount")]
        public int GratuityAmount => 0;

        [JsonProperty("paymentId")]
        public string PaymentId { get; set; }
    }

    internal class CapturePaymentRequest : RequestModel<CapturePaymentRequestParams>
    {
        public override string Method => "CapturePayment";
    }
}
