/*
 * Envelope and params for a CreatePayment call. CaptureMode defaults to "AUTO", and
 * CaptureModeOptions carries the matching auto options, whose cashback and gratuity amounts
 * default to 0. Currency and cardHolderNotPresent take their values from the plugin settings when
 * an instance is created.
 */
using Newtonsoft.Json;
using Resto.Front.Api.DojoPayAtCounterPlugin.Properties;

namespace Resto.Front.Api.DojoPayAtCounterPlugin.Api.Models.Requests
{
    internal class CaptureModeOptionsAuto
    {
        [JsonProperty("cashbackAmount")]
        public int CashbackAmount { get; set; }

        [JsonProperty("gratuityAmount")]
        public int GratuityAmount { get; set; }
    }

    internal class CaptureModeOptions
    {
        [JsonProperty("captureModeOptionsAuto")]
        public CaptureModeOptionsAuto CaptureModeOptionsAuto { get; set; }
    }

    internal class CreatePaymentRequestParams
    {
        [JsonProperty("baseAmount")]
        public int BaseAmount { get; set; }

        [JsonProperty("captureMode")]
        public string CaptureMode { get; set; } = "AUTO";

        [JsonProperty("captureModeOptions")]
        public CaptureModeOptions CaptureModeOptions { get; set; }

        /// <summary>
        /// Read from the settings at construction; CreatePayment also assigns the same setting
        /// explicitly, so both give one value.
        /// </summary>
        [JsonProperty("cardHolderNotPresent")]
        public bool CardHolderNotPresent { get; set; } = DojoSettings.Default.CardHolderNotPresent;

        /// <summary>
        /// CreatePayment does not set currency, so this settings value is what is sent.
        /// </summary>
        [JsonProperty("currency")]
        public string Currency { get; set; } = DojoSettings.Default.Currency;

        [JsonProperty("paymentId")]
        public string PaymentId { get; set; }

        [JsonProperty("reference")]
        public string Reference { get; set; }

        [JsonProperty("terminalId")]
        public string TerminalId { get; set; }
    }

    internal class CreatePaymentRequest : RequestModel<CreatePaymentRequestParams>
    {
        public override string Method => "CreatePayment";
    }
}
