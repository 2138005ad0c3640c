/*
 * Reply to CreateRefund; Refund checks only its Error before waiting for the RecordRefund
 * notification that carries the outcome.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.DojoPayAtCounterPlugin.Api.Models.Responses
{
    internal class CreateRefundResponseResult
    {
        [JsonProperty("refundTimesoutAt")]
        public string RefundTimesoutAt { get; set; }

        [JsonProperty("paymentId")]
        public string PaymentId { get; set; }
    }

    internal class CreateRefundResponse : ResponseModel<CreateRefundResponseResult>
    {

    }
}
