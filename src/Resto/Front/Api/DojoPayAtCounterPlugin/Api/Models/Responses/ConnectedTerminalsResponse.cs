/*
 * Reply to ConnectedTerminals. Its result is an array with one entry per terminal giving id,
 * currency and status; GetTerminals returns it unchanged.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.DojoPayAtCounterPlugin.Api.Models.Responses
{
    internal class ConnectedTerminalsResponseResult
    {
        [JsonProperty("terminalId")]
        public string TerminalId { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }
    }

    internal class ConnectedTerminalsResponse : ResponseModel<ConnectedTerminalsResponseResult[]>
    {

    }
}
