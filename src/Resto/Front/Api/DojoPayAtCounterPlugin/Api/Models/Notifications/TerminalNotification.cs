/*
 * Shape of the params of a terminalNotification message; ApiClient reads notificationValue
 * straight from the parsed JSON when it checks these.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.DojoPayAtCounterPlugin.Api.Models.Notifications
{
    internal class TerminalNotification
    {
        [JsonProperty("notificationValue")]
        public string NotificationValue { get; set; }

        [JsonProperty("terminalId")]
        public string TerminalId { get; set; }

        [JsonProperty("paymentId")]
        public string PaymentId { get; set; }
    }
}
