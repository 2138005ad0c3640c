/*
 * Envelope and params for a ConnectedTerminals call; GetTerminals fills status and currency to
 * select which terminals the reply should list.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.DojoPayAtCounterPlugin.Api.Models.Requests
{
    internal class ConnectedTerminalRequestParams
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; }
    }

    internal class ConnectedTerminalRequest : RequestModel<ConnectedTerminalRequestParams>
    {
        public override string Method => "ConnectedTerminals";
    }
}
