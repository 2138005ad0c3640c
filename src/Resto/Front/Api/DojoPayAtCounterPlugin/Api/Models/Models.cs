/*
 * JSON-RPC 2.0 envelopes. RequestModel<T> is what Send writes (a fixed jsonrpc of "2.0", an id, a
 * method and params) and also the shape notifications are read into. ResponseModel<T> is a reply
 * carrying either a result or an error.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.DojoPayAtCounterPlugin.Api.Models
{
    internal class RequestModel<T>
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("jsonrpc")]
        public string JsonRpc => "2.0";

        /// <summary>
        /// Request classes override this with a constant name; when a notification is read into
        /// RequestModel&lt;T&gt;, the name comes from the JSON.
        /// </summary>
        [JsonProperty("method")]
        public virtual string Method { get; init; }

        [JsonProperty("params")]
        public T Params { get; set; }
    }

    internal class ErrorResponse
    {
        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("data")]
        public object Data { get; set; }
    }

    internal class ResponseModel<T>
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("jsonrpc")]
        public string JsonRpc => "2.0";

        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("result")]
        public T Result { get; set; }

        [JsonProperty("error")]
        public ErrorResponse Error { get; set; }
    }
}
