/*
 * Reply to a CapturePayment call: the captured base and gratuity amounts and the payment id,
 * inside the result/error envelope of ResponseModel.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.DojoPayAtCounterPlugin.Api.Models.Responses
{
    internal class CapturePaymentResponseResult
    {
        [JsonProperty("baseCapturedAmount")]
        public int BaseCapturedAmount { get; set; }

        [JsonProperty("gratuityCapturedAmount")]
        public int GratuityCapturedAmount { get; set; }

        [JsonProperty("paymentId")]
        public string PaymentId { get; set; }
    }

    internal class CapturePaymentResponse : ResponseModel<CapturePaymentResponseResult>
    {

    }
}
