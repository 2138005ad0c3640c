/*
 * Reply to CreatePayment, of which CreatePayment checks only Error. AsDateTime parses the timeout
 * text with the current culture and throws when it is null or not a date.
 */
using Newtonsoft.Json;
using System;

namespace Resto.Front.Api.DojoPayAtCounterPlugin.Api.Models.Responses
{
    internal class CreatePaymentResponseResult
    {
        [JsonProperty("paymentTimesoutAt")]
        public string PaymentTimesoutAt { get; set; }

        public DateTime AsDateTime => DateTime.Parse(PaymentTimesoutAt);
    }

    internal class CreatePaymentResponse : ResponseModel<CreatePaymentResponseResult>
    {

    }
}
