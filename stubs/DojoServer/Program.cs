// Stand-in for Dojo's Pay at Counter service and the card terminals that it drives: JSON-RPC 2.0
// over one websocket, answering ConnectedTerminals, CreatePayment and CreateRefund. The terminals
// are a plain stand-in: each is given with what its card does. Payments and refunds are kept in
// memory while it runs.
//
// Usage: DojoServer PORT ACCOUNT KEY CURRENCY TERMINAL=OUTCOME...
// OUTCOME: approved, declined, error (a processing error) or noanswer (nothing after the reply).
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace DojoServer
{
    internal class Terminal
    {
        public string Id { get; set; }

        public string Outcome { get; set; }

        public string Status { get; set; } = "AVAILABLE";
    }

    internal class PaymentRecord
    {
        public int Captured { get; set; }

        public int Refunded { get; set; }
    }

    internal static class Program
    {
        private static readonly object Locker = new();
        private static readonly List<Terminal> Terminals = new();
        private static readonly Dictionary<string, PaymentRecord> Payments = new();
        private static string account;
        private static string token;
        private static string currency;

        public static async Task Main(string[] args)
        {
            account = args[1];
            token = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(args[1] + ":" + args[2]));
            currency = args[3];
            foreach (var terminal in args.Skip(4).Select(a => a.Split('=')))
            {
                Terminals.Add(new Terminal { Id = terminal[0], Outcome = terminal[1] });
            }

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
            listener.Start();
            Console.WriteLine($"Listening on ws://127.0.0.1:{args[0]}/");
            while (true)
            {
                _ = Serve(await listener.GetContextAsync());
            }
        }

        private static async Task Serve(HttpListenerContext context)
        {
            var headers = context.Request.Headers;
            if (!context.Request.IsWebSocketRequest || headers["Authorization"] != token
                || headers["reseller-id"] is null || headers["software-house-id"] is null || headers["epos-id"] is null)
            {
                Console.WriteLine("Refused a connection: 401");
                context.Response.StatusCode = 401;
                context.Response.Close();
                return;
            }

            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var sendLock = new SemaphoreSlim(1);
            Console.WriteLine("Connected");

            async Task Send(JsonObject message)
            {
                message["jsonrpc"] = "2.0";
                await sendLock.WaitAsync();
                try
                {
                    await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                finally
                {
                    sendLock.Release();
                }
            }

            try
            {
                var buffer = new byte[4096];
                while (socket.State == WebSocketState.Open)
                {
                    using var received = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                        received.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                        break;
                    }

                    var request = JsonNode.Parse(received.ToArray());
                    var method = (string)request["method"];
                    var reply = new JsonObject { ["id"] = request["id"]?.DeepClone() };
                    try
                    {
                        reply["result"] = Answer(method, request["params"], (name, notification) => Send(new JsonObject { ["method"] = name, ["params"] = notification }));
                    }
                    catch (InvalidOperationException ex)
                    {
                        reply["error"] = new JsonObject { ["code"] = -32602, ["message"] = ex.Message };
                    }

                    Console.WriteLine($"{method} {request["params"]?.ToJsonString()} -> {(reply["result"] ?? reply["error"]).ToJsonString()}");
                    await Send(reply);
                }
            }
            catch (WebSocketException)
            {
                // The client went away without a close handshake.
            }

            Console.WriteLine("Closed");
        }

        /// <summary>
        /// Returns the request's result, or throws InvalidOperationException for an "error" reply. A
        /// payment or refund goes on in the background: its notifications come about a second later,
        /// while the card is presented.
        /// </summary>
        private static JsonNode Answer(string method, JsonNode p, Func<string, JsonObject, Task> notify)
        {
            lock (Locker)
            {
                var terminal = Terminals.FirstOrDefault(t => t.Id == (string)p?["terminalId"]);
                var paymentId = (string)p?["paymentId"];
                switch (method)
                {
                    case "ConnectedTerminals":
                        return new JsonArray(Terminals
                            .Where(t => t.Status == (string)p["status"] && currency == (string)p["currency"])
                            .Select(t => (JsonNode)new JsonObject { ["terminalId"] = t.Id, ["currency"] = currency, ["status"] = t.Status })
                            .ToArray());

                    case "CreatePayment":
                        var baseAmount = (int)p["baseAmount"];
                        if (terminal?.Status != "AVAILABLE")
                        {
                            throw new InvalidOperationException("Terminal is unknown or not available");
                        }
                        if ((string)p["currency"] != currency)
                        {
                            throw new InvalidOperationException("Currency is not the terminal's");
                        }
                        if (baseAmount <= 0)
                        {
                            throw new InvalidOperationException("baseAmount is not positive");
                        }
                        if (paymentId is null || Payments.ContainsKey(paymentId))
                        {
                            throw new InvalidOperationException("paymentId was used before");
                        }

                        var payment = Payments[paymentId] = new PaymentRecord();
                        terminal.Status = "BUSY";
                        _ = PresentCard(terminal.Outcome, terminal.Id, paymentId, notify, "RecordPayment", successful =>
                        {
                            var auto = p["captureModeOptions"]?["captureModeOptionsAuto"];
                            payment.Captured = successful ? baseAmount : 0;
                            return new JsonObject
                            {
                                ["attemptedAt"] = DateTime.UtcNow.ToString("o"),
                                ["baseCapturedAmount"] = payment.Captured,
                                ["baseHeldAmount"] = 0,
                                ["cashbackCapturedAmount"] = successful ? (int?)auto?["cashbackAmount"] ?? 0 : 0,
                                ["gratuityCapturedAmount"] = successful ? (int?)auto?["gratuityAmount"] ?? 0 : 0,
                                ["captureMode"] = (string)p["captureMode"],
                                ["cardPresentPaymentStatus"] = successful ? "CARD_PRESENT_PAYMENT_STATUS_SUCCESSFUL" : "CARD_PRESENT_PAYMENT_STATUS_DECLINED",
                                ["currency"] = currency,
                                ["expiresAt"] = null,
                                ["paymentId"] = paymentId,
                                ["paymentSuccessful"] = successful,
                                ["terminalId"] = terminal.Id,
                            };
                        }).ContinueWith(_ => terminal.Status = terminal.Outcome == "noanswer" ? "BUSY" : "AVAILABLE");
                        return new JsonObject { ["paymentTimesoutAt"] = DateTime.UtcNow.AddMinutes(2).ToString("o") };

                    case "CreateRefund":
                        if (paymentId is null || !Payments.TryGetValue(paymentId, out var paid) || terminal is null)
                        {
                            throw new InvalidOperationException("Payment or terminal is unknown");
                        }

                        var amount = (int)p["amount"];
                        _ = PresentCard("approved", terminal.Id, paymentId, notify, "RecordRefund", _ =>
                        {
                            var successful = amount <= paid.Captured - paid.Refunded;
                            paid.Refunded += successful ? amount : 0;
                            return new JsonObject
                            {
                                ["attemptedAt"] = DateTime.UtcNow.ToString("o"),
                                ["baseAmount"] = amount,
                                ["gratuityAmount"] = 0,
                                ["cardPresentPaymentStatus"] = successful ? "CARD_PRESENT_PAYMENT_STATUS_SUCCESSFUL" : "CARD_PRESENT_PAYMENT_STATUS_DECLINED",
                                ["currency"] = currency,
                                ["merchantId"] = account,
                                ["refundSuccessful"] = successful,
                                ["paymentId"] = paymentId,
                                ["terminalId"] = terminal.Id,
                            };
                        });
                        return new JsonObject { ["refundTimesoutAt"] = DateTime.UtcNow.AddMinutes(2).ToString("o"), ["paymentId"] = paymentId };

                    default:
                        throw new InvalidOperationException("Method not found: " + method);
                }
            }
        }

        /// <summary>
        /// What the terminal's card does, about a second after the reply: approved and declined give a
        /// terminalNotification and then the record; error gives PROCESSING_ERROR alone; noanswer gives
        /// nothing.
        /// </summary>
        private static async Task PresentCard(string outcome, string terminalId, string paymentId, Func<string, JsonObject, Task> notify, string recordMethod, Func<bool, JsonObject> record)
        {
            await Task.Delay(1000);
            if (outcome == "noanswer")
            {
                return;
            }

            try
            {
                var error = outcome == "error";
                await notify("terminalNotification", new JsonObject
                {
                    ["notificationValue"] = error ? "PROCESSING_ERROR" : "CARD_PRESENTED",
                    ["terminalId"] = terminalId,
                    ["paymentId"] = paymentId,
                });
                if (!error)
                {
                    JsonObject recordParams;
                    lock (Locker)
                    {
                        recordParams = record(outcome == "approved");
                    }
                    await notify(recordMethod, recordParams);
                }
            }
            catch (WebSocketException)
            {
                // The client went away before the card's outcome.
            }
        }
    }
}
