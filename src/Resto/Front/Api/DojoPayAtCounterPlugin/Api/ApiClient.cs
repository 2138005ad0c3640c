/*
 * Keeps one authenticated WebSocket to a payment terminal service and exchanges JSON-RPC 2.0
 * messages over it. StartAsync connects and leaves a receive loop running. That loop parses every
 * text message and files it in Notifications when it has a "method" field, or in Responses when it
 * does not; both lists are shared with the calling thread under locker. GetTerminals,
 * CreatePayment and Refund each take a fresh message id, send a request and poll Responses for the
 * reply with that id; CreatePayment and Refund then poll Notifications until a final record, an
 * error or a failing terminal notification arrives. StartAsync has to run first, because Client
 * stays null until it does. Timeouts, a closed socket and unsuccessful payments or refunds are
 * raised as PaymentActionFailedException.
 */
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.DojoPayAtCounterPlugin.Api.Models;
using Resto.Front.Api.DojoPayAtCounterPlugin.Api.Models.Notifications;
using Resto.Front.Api.DojoPayAtCounterPlugin.Api.Models.Requests;
using Resto.Front.Api.DojoPayAtCounterPlugin.Api.Models.Responses;
using Resto.Front.Api.DojoPayAtCounterPlugin.Helpers;
using Resto.Front.Api.DojoPayAtCounterPlugin.Properties;
using Resto.Front.Api.Exceptions;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Resto.Front.Api.DojoPayAtCounterPlugin.Api
{
    internal class ApiClient : IDisposable
    {
        /// <summary>
        /// Static, so ids keep counting across every ApiClient instance in the process; a reply is
        /// paired with its request only through this number.
        /// </summary>
        [SuppressMessage("Wholeness_issues", "WR_CO003:Incomplete or unsupported synchronisation", Justification = "<Pending>")]
        private static int messageId;
        /// <summary>
        /// Set on the first Dispose so that later calls skip the cleanup.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// Base64 of "accountName:apiKey", sent as the Basic Authorization header on each new
        /// socket.
        /// </summary>
        private string Token { get; init; }

        /// <summary>
        /// Read from the settings when the client is built; StartAsync turns it into the connect
        /// URI.
        /// </summary>
        private string Url { get; init; } = DojoSettings.Default.Url;

        [SuppressMessage("Quality", "WL_CO001:Defensive 'null' check for a non-optional dependency", Justification = "<Pending>")]
        private ClientWebSocket Client { get; set; }

        /// <summary>
        /// Post-increment returns the current value and then advances it, so the first call gives 0
        /// and the second gives 1.
        /// </summary>
        [SuppressMessage("Wholeness_issues", "WR_CO003:Incomplete or unsupported synchronisation", Justification = "<Pending>")]
        private static int MessageId
        {
            get { return messageId++; }
        }

        /// <summary>
        /// Looked up by GetApiNotifications for each terminalNotification value. A value mapped to
        /// false ends the wait with an exception naming it; a value mapped to true, or one not
        /// listed, lets the wait go on. For example, PROCESSING_ERROR throws and
        /// SIGNATURE_VERIFICATION_PROCESS_COMPLETED does not.
        /// </summary>
        private readonly Dictionary<string, bool> BreakingNotificationsValues = new()
        {
            { "SIGNATURE_VERIFICATION_PROCESS_COMPLETED", true },
            { "PROCESSING_ERROR", false },
            { "SIGNATURE_VERIFICATION_PROCESS_COULD_NOT_BE_COMPLETED", false },
            { "SIGNATURE_VERIFICATION_TIMEOUT", false },
        };

        [SuppressMessage("Minor Code Smell", "S4487:Unread \"private\" fields should be removed", Justification = "<Pending>")]
        private readonly Dictionary<string, bool> CardPresentPaymentStatuses = new()
        {
            { "CARD_PRESENT_PAYMENT_STATUS_SUCCESSFUL", true },
            { "CARD_PRESENT_PAYMENT_STATUS_UNKNOWN", false },
            { "CARD_PRESENT_PAYMENT_STATUS_DECLINED", false },
            { "CARD_PRESENT_PAYMENT_STATUS_CANCELLED", false },
        };

        /// <summary>
        /// These three values are copied from the settings when the client is built and are sent as
        /// request headers on each socket StartAsync creates.
        /// </summary>
        private string ResellerId { get; init; } = DojoSettings.Default.ResellerId;

        private string SoftwareHouseId { get; init; } = DojoSettings.Default.SoftwareHouseId;

        private string EposId { get; init; } = DojoSettings.Default.EposId;

        /// <summary>
        /// Replies without a "method" field, added by the receive loop and removed by
        /// GetApiResponse once matched by id; a reply nobody asks for stays in the list.
        /// </summary>
        [SuppressMessage("Quality", "WL_CO006:Collection-typed members should never be null", Justification = "<Pending>")]
        private List<JObject> Responses { get; init; } = new List<JObject>();

        /// <summary>
        /// Messages with a "method" field; GetApiNotifications clears the list on entry and then
        /// takes entries from the front.
        /// </summary>
        [SuppressMessage("Quality", "WL_CO006:Collection-typed members should never be null", Justification = "<Pending>")]
        private List<JObject> Notifications { get; set; } = new List<JObject>();

        /// <summary>
        /// Guards both lists, because the receive loop adds to them while the waiting methods read
        /// and remove entries on another thread.
        /// </summary>
        private object locker = new();

        /// <summary>
        /// For account "acct" and key "key", the joined text "acct:key" encodes to "YWNjdDprZXk=".
        /// </summary>
        public ApiClient(string accountName, string apiKey)
        {
            Token = Convert.ToBase64String(Encoding.ASCII.GetBytes(accountName + ":" + apiKey));
        }

        /// <summary>
        /// Returns at once when the current socket is already Open. Otherwise it connects and
        /// passes the receive-loop task to ExceptionHelper.RethrowExceptionToMainThread instead of
        /// awaiting it. The method therefore completes as soon as the connection is up, while the
        /// loop keeps running.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            // Headers are set only when the socket is created, because ClientWebSocket accepts
            // header changes only before it connects. A socket that was closed, aborted or failed to
            // connect cannot connect again, so a new one is created.
            if (Client is null || Client.State is not (WebSocketState.None or WebSocketState.Open))
            {
                Client = new ClientWebSocket();
                Client.Options.SetRequestHeader("Authorization", "Basic " + Token);
                Client.Options.SetRequestHeader("reseller-id", ResellerId);
                Client.Options.SetRequestHeader("software-house-id", SoftwareHouseId);
                Client.Options.SetRequestHeader("epos-id", EposId);
            }

            if (Client.State == WebSocketState.Open)
            {
                return;
            }

            // Connect errors, including cancellation through the token, are logged below and
            // rethrown unchanged.
            try
            {
                var uri = new Uri(Url);
                await Client.ConnectAsync(uri, cancellationToken);
                PluginContext.Log.Info($"Connected to DojoPayAtCounter API at {uri}");
                // The loop gets the same token, so cancelling it after the connection is up also
                // stops receiving.
                ExceptionHelper.RethrowExceptionToMainThread(ReceiveMessages(cancellationToken));
            }
            catch (Exception ex)
            {
                PluginContext.Log.ErrorFormat("DojoPayAtCounter API failed. Ex: {0}", ex);
                throw;
            }
        }

        /// <summary>
        /// Runs until the token is cancelled or the socket leaves Open, and checks both before each
        /// read. A null or empty result from ReceiveMessage (a binary or close frame, cancellation,
        /// a socket error) is skipped, and the state is checked again.
        /// </summary>
        private async Task ReceiveMessages(CancellationToken cancellationToken)
        {
            while (true)
            {
                if (cancellationToken.IsCancellationRequested || Client.State != WebSocketState.Open)
                {
                    break;
                }

                var response = await ReceiveMessage(cancellationToken);

                if (!string.IsNullOrEmpty(response))
                {
                    // Parsing and filing happen under the lock, so GetApiResponse and
                    // GetApiNotifications never see a list while it is changing.
                    lock (locker)
                    {
                        var jObject = JObject.Parse(response);
                        // A "method" field marks a message the server starts itself, such as
                        // terminalNotification, RecordPayment or RecordRefund; replies to requests
                        // are found by their id instead.
                        if (jObject["method"] is not null)
                        {
                            Notifications.Add(jObject);
                        }
                        else
                        {
                            Responses.Add(jObject);
                        }

                        PluginContext.Log.Info("DojoPayAtCounter receive message: " + jObject.ToString(Newtonsoft.Json.Formatting.Indented));
                    }
                }
            }
        }

        [SuppressMessage("Quality", "WL_CO006:Collection-typed members should never be null", Justification = "<Pending>")]
        private async Task<string?> ReceiveMessage(CancellationToken cancellationToken)
        {
            // Reads arrive in chunks of at most 1024 bytes and are appended to ms until
            // EndOfMessage. A 2500-byte message takes at least three reads, for example 1024, 1024
            // and 452 bytes.
            var receiveBuffer = new ArraySegment<byte>(new byte[1024]);
            WebSocketReceiveResult result = null;
            using var ms = new MemoryStream();

            do
            {
                try
                {
                    // Checked before every read, so a cancelled token yields null even in the
                    // middle of a message.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return null;
                    }

                    result = await Client.ReceiveAsync(receiveBuffer, cancellationToken);
                    ms.Write(receiveBuffer.Array, receiveBuffer.Offset, result.Count);
                }
                catch (WebSocketException)
                {
                    break;
                }
            }
            while (!result.EndOfMessage);

            // Rewinds ms so that the reader starts at the first byte written.
            ms.Seek(0, SeekOrigin.Begin);

            // Only text messages are decoded, as UTF-8; binary and close messages give null.
            if (result?.MessageType == WebSocketMessageType.Text)
            {
                using var reader = new StreamReader(ms, Encoding.UTF8);
                return await reader.ReadToEndAsync();
            }

            return null;
        }

        /// <summary>
        /// Serializes the model with Newtonsoft under its JsonProperty names, so the payload holds
        /// jsonrpc, id, method and params. It is sent as one complete text message that cannot be
        /// cancelled. Errors are logged and rethrown to the caller.
        /// </summary>
        private async Task Send<T>(T requestModel) where T : class
        {
            try
            {
                var bytes = Encoding.ASCII.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(requestModel));
                await Client.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
                // The model is serialized a second time, indented, only for the log.
                PluginContext.Log.Info("DojoPayAtCounter send message: " + Newtonsoft.Json.JsonConvert.SerializeObject(requestModel, Newtonsoft.Json.Formatting.Indented));
            }
            catch (Exception ex)
            {
                PluginContext.Log.ErrorFormat("Error processing request. {0}", ex);
                throw;
            }
        }

        /// <summary>
        /// Busy-waits with no delay until a response with a matching "id" arrives, the socket leaves
        /// the Open state, or ApiNotificationsTimeout seconds pass.
        /// The response is removed once consumed, so it is not matched twice.
        /// </summary>
        [SuppressMessage("Quality", "WL_CO014:Provide generic parameter with interface constraints", Justification = "<Pending>")]
        private T GetApiResponse<T>(int mId) where T : class
        {
            T responseModel = null;
            var dateTimeStart = DateTime.Now;
            do
            {
                lock (locker)
                {
                    // Reads the "id" token as an int and compares it with the id the request was
                    // sent with; Responses keeps arrival order, so the first match wins.
                    var response = Responses.FirstOrDefault(r => r is not null && (int)r["id"] == mId);
                    if (response is not null)
                    {
                        responseModel = response.ToObject<T>();
                        Responses.Remove(response);
                    }
                }

                // Connection state is checked only after a scan finds nothing, so a reply already
                // in Responses is still returned after the socket closes.
                if (responseModel is null && Client.State != WebSocketState.Open)
                {
                    throw new PaymentActionFailedException("DojoPayAtCounter websocket connection closed", false);
                }

                // The limit is ApiNotificationsTimeout in seconds, measured from entry on the
                // local clock. With a value of 30, the first scan that finds nothing after 30
                // seconds throws.
                if (responseModel is null && DateTime.Now.Subtract(dateTimeStart).TotalSeconds >= DojoSettings.Default.ApiNotificationsTimeout)
                {
                    throw new PaymentActionFailedException("DojoPayAtCounter payment action timeout", false);
                }
            }
            while (responseModel is null);

            return responseModel;
        }

        [SuppressMessage("Quality", "WL_CO014:Provide generic parameter with interface constraints", Justification = "<Pending>")]
        [SuppressMessage("Reliability", "WR_CO002:'ArgumentNull' unexpected or null from a method call.", Justification = "<Pending>")]
        private T GetApiNotifications<T>() where T : class
        {
            lock (locker)
            {
                Notifications.Clear();
            }

            var dateTimeStart = DateTime.Now;
            JObject notification = null;

            while (DateTime.Now.Subtract(dateTimeStart).TotalSeconds < DojoSettings.Default.ApiNotificationsTimeout)
            {
                if (Client.State != WebSocketState.Open)
                {
                    throw new PaymentActionFailedException("DojoPayAtCounter websocket connection closed", false);
                }

                lock (locker)
                {
                    // Notifications are taken in the order they arrived, so none is skipped.
                    notification = Notifications.FirstOrDefault();
                    // When the list is empty, notification is null and Remove does nothing.
                    Notifications.Remove(notification);
                }

                if (notification is not null)
                {
                    // A message with an "error" field is returned as T at once, whatever its
                    // method.
                    if (notification["error"] is not null)
                    {
                        return notification.ToObject<T>();
                    }

                    // Never null here, because the receive loop adds only messages that have
                    // "method".
                    var method = notification["method"].ToString();

                    switch (method)
                    {
                        case "terminalNotification":
                            // For example, SIGNATURE_VERIFICATION_TIMEOUT maps to false and throws
                            // with that reason. SIGNATURE_VERIFICATION_PROCESS_COMPLETED maps to
                            // true and, like an unlisted value, only leaves the switch, so waiting
                            // continues.
                            var notificationValue = notification["params"]["notificationValue"].ToString();
                            if (BreakingNotificationsValues.TryGetValue(notificationValue, out var isCompleted) && !isCompleted)
                            {
                                throw new PaymentActionFailedException("DojoPayAtCounter failed. Reason " + notificationValue, false);
                            }
                            break;

                        case "RecordPayment":
                            // The notification is read as RequestModel<Payment> only to test
                            // paymentSuccessful; on success the same JSON is converted again to T.
                            var payment = notification.ToObject<RequestModel<Payment>>();
                            if (!payment.Params.PaymentSuccessful)
                            {
                                throw new PaymentActionFailedException("DojoPayAtCounter failed. PaymentSuccessful: false", false);
                            }
                            else
                            {
                                return notification.ToObject<T>();
                            }

                        case "RecordRefund":
                            var refund = notification.ToObject<RequestModel<Refund>>();
                            if (!refund.Params.RefundSuccessful)
                            {
                                throw new PaymentActionFailedException("DojoPayAtCounter failed. RefundSuccessful: false, CardPresentPaymentStatus: " + refund.Params.CardPresentPaymentStatus, false);
                            }
                            else
                            {
                                return notification.ToObject<T>();
                            }
                    }

                    // The next notification is looked at without waiting.
                    continue;
                }

                // Polls once per second when no notification is left, so a result is noticed up
                // to about a second late.
                Thread.Sleep(1000);
            }

            // Reached only when the whole timeout passes without a notification that returns or
            // throws.
            throw new PaymentActionFailedException("DojoPayAtCounter payment action timeout", false);
        }

        /// <summary>
        /// Asks for terminals with status AVAILABLE in the configured currency and returns the
        /// matching reply. An error in the reply is not checked here and stays in the returned
        /// object's Error.
        /// </summary>
        public async Task<ConnectedTerminalsResponse> GetTerminals()
        {
            // The id is taken once and used both in the request and to find its reply.
            var mId = MessageId;
            await Send(new ConnectedTerminalRequest()
            {
                Id = mId,
                Params = new ConnectedTerminalRequestParams()
                {
                    Currency = DojoSettings.Default.Currency,
                    Status = "AVAILABLE",
                }
            });
            return GetApiResponse<ConnectedTerminalsResponse>(mId);
        }

        /// <summary>
        /// Works in two steps. The reply to CreatePayment only reports whether the request was
        /// accepted, and the method throws with its message and code if not. The result of the card
        /// payment then comes from a RecordPayment notification read by GetApiNotifications.
        /// </summary>
        public async Task<RequestModel<Payment>> CreatePayment(string terminalId, string paymentId, int amount)
        {
            var mId = MessageId;
            await Send(new CreatePaymentRequest()
            {
                Id = mId,
                Params = new CreatePaymentRequestParams()
                {
                    BaseAmount = amount,
                    PaymentId = paymentId,
                    TerminalId = terminalId,
                    CardHolderNotPresent = DojoSettings.Default.CardHolderNotPresent,
                    CaptureModeOptions = new CaptureModeOptions()
                    {
                        CaptureModeOptionsAuto = new CaptureModeOptionsAuto()
                        {

                        }
                    }
                }
            });
            var response = GetApiResponse<CreatePaymentResponse>(mId);

            if (response.Error is not null)
            {
                throw new PaymentActionFailedException($"DojoPayAtCounter: {response.Error.Message}, {response.Error.Code}", false);
            }

            return GetApiNotifications<RequestModel<Payment>>();
        }

        /// <summary>
        /// Same two steps as CreatePayment: the CreateRefund reply is checked for Error, then the
        /// RecordRefund notification decides the result.
        /// </summary>
        public async Task<RequestModel<Refund>> Refund(string terminalId, string paymentId, int amount)
        {
            var mId = MessageId;
            await Send(new CreateRefundRequest()
            {
                Id = mId,
                Params = new CreateRefundRequestParams()
                {
                    Amount = amount,
                    PaymentId = paymentId,
                    TerminalId = terminalId,
                }
            });
            var response = GetApiResponse<CreateRefundResponse>(mId);

            if (response.Error is not null)
            {
                throw new PaymentActionFailedException($"DojoPayAtCounter: {response.Error.Message}, {response.Error.Code}", false);
            }

            return GetApiNotifications<RequestModel<Refund>>();
        }

        /// <summary>
        /// Cleans up only once; the disposing flag is not read, so both paths do the same work.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (Client is not null)
                {
                    // Sends a close frame and blocks until it is done, when the socket is in a state
                    // that can close. A socket that failed to connect or was aborted is only disposed.
                    if (Client.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    {
                        Client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait();
                    }

                    Client.Dispose();
                }

                disposedValue = true;
            }
        }

        [SuppressMessage("Design", "CA1063:Implement IDisposable Correctly", Justification = "<Pending>")]
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
