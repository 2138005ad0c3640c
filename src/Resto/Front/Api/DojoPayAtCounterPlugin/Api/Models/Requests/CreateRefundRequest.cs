/*
 * Envelope and params for a CreateRefund call. Refund sets only amount, paymentId and terminalId,
 * so currency and cardHolderNotPresent always come from these settings-based initializers.
 */
using Newtonsoft.Json;
using Resto.Front.Api.DojoPayAtCounterPlugin.Properties;

namespace Resto.Front.Api.DojoPayAtCounterPlugin.Api.Models.Requests
{
    internal class CreateRefundRequestParams
    {
        [JsonProperty("amount")]
        public int Amount { get; set; }

        [JsonProperty("cardHolderNotPresent")]
        public bool CardHolderNotPresent { get; set; } = DojoSettings.Default.CardHolderNotPresent;

        [JsonProperty("currency")]
        public string Currency { get; set; } = DojoSettings.Default.Currency;

        [JsonProperty("paymentId")]
        public string PaymentId { get; set; }

        [JsonProperty("terminalId")]
        public string TerminalId { get; set; }
    }

    internal class CreateRefundRequest : RequestModel<CreateRefundRequestParams>
    {
        public override string Method => "CreateRefund";
    }
}
