using Resto.Front.Api.DojoPayAtCounterPlugin.Api;
using Resto.Front.Api.DojoPayAtCounterPlugin.Properties;
using Resto.Front.Api.Exceptions;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Xunit;

namespace Resto.Front.Api.DojoPayAtCounterPlugin.Tests
{
    /// <summary>
    /// Each test starts the stand-in Dojo server on a free port with its own terminals, then the
    /// plug-in as the host does, and stops both at its end.
    /// </summary>
    public sealed class DojoPluginTests : IDisposable
    {
        /// <summary>
        /// Filled from the process's output event on another thread; a null line (end of output) is
        /// stored as an empty string, so readers never see null.
        /// </summary>
        private readonly BlockingCollection<string> serverLines = new();
        private Process server;
        private DojoPlugin plugin;

        private IPaymentSystem Start(string apiKey, params string[] terminals)
        {
            // Binding to port 0 lets the system choose a free port; the listener is stopped
            // straight away so that the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The tests run from tests/bin/CONFIGURATION/net472; the server is built beside them.
            var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // bin.Parent.Name is the configuration folder, so tests built as
            // tests/bin/Debug/net472 run stubs/DojoServer/bin/Debug/net10.0/DojoServer.dll.
            var serverPath = Path.Combine(bin.FullName, "../../../../stubs/DojoServer/bin", bin.Parent.Name, "net10.0/DojoServer.dll");
            // The server builds its expected Authorization value from account and key, so only
            // Start("key", ...) matches the plug-in's credentials; GBP has to be the currency the
            // plug-in asks for, or ConnectedTerminals returns no terminals.
            server = Process.Start(new ProcessStartInfo("dotnet", $"\"{serverPath}\" {port} account key GBP {string.Join(" ", terminals)}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            server.OutputDataReceived += (_, e) => serverLines.Add(e.Data ?? string.Empty);
            server.BeginOutputReadLine();
            // Without this wait the plug-in's constructor could try to connect before the server's
            // listener has started.
            WaitForServer("Listening");

            // These values must be written before new DojoPlugin(), because its field initializer
            // reads AccountName and ApiKey from DojoSettings.Default.
            var settings = DojoSettings.Default;
            settings["Url"] = $"ws://127.0.0.1:{port}/";
            settings["AccountName"] = "account";
            settings["ApiKey"] = apiKey;
            settings["ResellerId"] = "reseller";
            settings["SoftwareHouseId"] = "software-house";
            settings["EposId"] = "epos";
            // Four seconds instead of the default 120, so the timeout tests end well inside their
            // 20-second bound.
            settings["ApiNotificationsTimeout"] = 4;
            plugin = new DojoPlugin();
            // Single holds only if no earlier test left a payment system registered.
            return PluginContext.PaymentSystems.Single();
        }

        private void WaitForServer(string start)
        {
            // The timeout applies to each line separately; lines that do not match are dropped,
            // and the wait fails only after 10 seconds with no new line at all.
            while (serverLines.TryTake(out var line, 10000))
            {
                if (line.StartsWith(start))
                {
                    return;
                }
            }

            throw new TimeoutException("The server did not print " + start);
        }

        public void Dispose()
        {
            // Both fields can be null: plugin when Start threw or a test already disposed it,
            // server when Start never ran.
            plugin?.Dispose();
            server?.Kill();
        }

        [Fact]
        public void Start_ConnectsWithTheCredentialsAndRegistersThePaymentSystem()
        {
            var paymentSystem = Start("key", "T1=approved");

            // The server prints Connected only after the Authorization, reseller-id,
            // software-house-id and epos-id checks have passed.
            WaitForServer("Connected");
            Assert.Equal("DojoPayAtCounter", paymentSystem.Key);
        }

        [Fact]
        public async Task Start_WithAWrongKey_IsRefused()
        {
            // The constructor blocks on StartAsync, so the refused handshake surfaces here; the
            // plugin field stays null and nothing gets registered.
            Assert.Throws<WebSocketException>(() => Start("wrong", "T1=approved"));

            WaitForServer("Refused a connection: 401");
            Assert.Empty(PluginContext.PaymentSystems);

            // A refused client starts again on a new socket, and disposes without throwing.
            using var client = new ApiClient("account", "wrong");
            await Assert.ThrowsAsync<WebSocketException>(() => client.StartAsync(default));
            await Assert.ThrowsAsync<WebSocketException>(() => client.StartAsync(default));
            // The first 401 line was already consumed above, so these two waits match the two
            // StartAsync calls.
            WaitForServer("Refused a connection: 401");
            WaitForServer("Refused a connection: 401");
        }

        [Fact]
        public void Pay_PaysTheSumInTheSmallestUnitOnTheFirstAvailableTerminal()
        {
            var transactionId = Guid.NewGuid();

            // Both terminals are available and ConnectedTerminals lists them in argument order, so
            // the first one, T1, is used; 12.34 times 100 gives 1234.
            var result = Start("key", "T1=approved", "T2=approved").Pay(12.34m, transactionId);

            Assert.Equal(transactionId.ToString(), result.PaymentId);
            Assert.Equal("T1", result.TerminalId);
            Assert.Equal(1234, result.Amount);
            Assert.Equal("CARD_PRESENT_PAYMENT_STATUS_SUCCESSFUL", result.Status);
        }

        [Fact]
        public void ReturnPayment_RefundsPartOfAPayment()
        {
            var paymentSystem = Start("key", "T1=approved");
            var transactionId = Guid.NewGuid();
            // This captures 1000; the refund of 4 leaves 600 refundable.
            paymentSystem.Pay(10m, transactionId);

            var result = paymentSystem.ReturnPayment(4m, transactionId);

            Assert.Equal(transactionId.ToString(), result.PaymentId);
            Assert.Equal(400, result.Amount);
            Assert.Equal("CARD_PRESENT_PAYMENT_STATUS_SUCCESSFUL", result.Status);
        }

        [Fact]
        public void ReturnPayment_OverWhatIsLeft_Fails()
        {
            var paymentSystem = Start("key", "T1=approved");
            var transactionId = Guid.NewGuid();
            paymentSystem.Pay(10m, transactionId);
            paymentSystem.ReturnPayment(4m, transactionId);

            // 6.01 gives 601, one more than the 600 left, so the server declines; the refund of
            // exactly 600 at the end succeeds because the server's check is amount <= captured -
            // refunded.
            var ex = Assert.Throws<PaymentActionFailedException>(() => paymentSystem.ReturnPayment(6.01m, transactionId));

            Assert.Equal("DojoPayAtCounter failed. RefundSuccessful: false, CardPresentPaymentStatus: CARD_PRESENT_PAYMENT_STATUS_DECLINED", ex.Message);
            Assert.Equal(600, paymentSystem.ReturnPayment(6m, transactionId).Amount);
        }

        [Fact]
        public void Dispose_UnregistersAndClosesTheConnection()
        {
            Start("key", "T1=approved");
            WaitForServer("Connected");

            plugin.Dispose();
            // Cleared so that the class's Dispose does not dispose the plug-in a second time.
            plugin = null;

            // The server prints Closed only after its receive loop ends, which needs the close
            // that Dispose sends before it cancels.
            WaitForServer("Closed");
            Assert.Empty(PluginContext.PaymentSystems);
        }

        [Fact]
        public async Task ErrorReplies_FailWithTheServersMessage()
        {
            var paymentSystem = Start("key", "T1=approved");
            var transactionId = Guid.NewGuid();
            paymentSystem.Pay(1m, transactionId);
            using var client = new ApiClient("account", "key");
            // A second connection to the same server; each connection is served separately, but
            // terminals and payments are shared.
            await client.StartAsync(default);

            // Calling the client directly skips the terminal lookup, so the unknown T9 reaches the
            // server, and the server's -32602 code appears in the message.
            var unknownTerminal = await Assert.ThrowsAsync<PaymentActionFailedException>(() => client.CreatePayment("T9", Guid.NewGuid().ToString(), 100));
            // The server checks the terminal, then currency, then amount, then paymentId, so this
            // message assumes T1 is available again after the first payment.
            var usedTwice = Assert.Throws<PaymentActionFailedException>(() => paymentSystem.Pay(1m, transactionId));

            Assert.Equal("DojoPayAtCounter: Terminal is unknown or not available, -32602", unknownTerminal.Message);
            Assert.Equal("DojoPayAtCounter: paymentId was used before, -32602", usedTwice.Message);
        }

        [Fact]
        public async Task Pay_WhenTheServerDoesNotAnswer_TimesOut()
        {
            var paymentSystem = Start("key", "T1=approved");
            // The stopped server keeps the connection open but answers nothing.
            Process.Start("kill", "-STOP " + server.Id).WaitForExit();

            // Pay blocks its thread, so it runs on the thread pool to let the test put a time
            // bound on it.
            var pay = Task.Run(() => paymentSystem.Pay(1m, Guid.NewGuid()));

            // Passes only if Pay ends, with the four-second timeout, before the 20-second delay.
            Assert.Same(pay, await Task.WhenAny(pay, Task.Delay(20000)));
            var ex = await Assert.ThrowsAsync<PaymentActionFailedException>(() => pay);
            Assert.Equal("DojoPayAtCounter payment action timeout", ex.Message);
        }

        [Theory]
        [InlineData("declined", "DojoPayAtCounter failed. PaymentSuccessful: false")]
        [InlineData("error", "DojoPayAtCounter failed. Reason PROCESSING_ERROR")]
        [InlineData("noanswer", "DojoPayAtCounter payment action timeout")]
        public void Pay_WhenTheCardDoesNotPay_FailsWithWhatHappened(string outcome, string message)
        {
            // declined sends a record with paymentSuccessful false; error sends only
            // PROCESSING_ERROR; noanswer sends nothing after the reply, so the plug-in waits out
            // its four-second timeout.
            var paymentSystem = Start("key", "T1=" + outcome);

            var ex = Assert.Throws<PaymentActionFailedException>(() => paymentSystem.Pay(1m, Guid.NewGuid()));

            Assert.Equal(message, ex.Message);
        }

        [Fact]
        public void Pay_WithNoAvailableTerminal_Fails()
        {
            // With no terminal arguments ConnectedTerminals returns an empty array, so no terminal
            // id is found.
            var paymentSystem = Start("key");

            var ex = Assert.Throws<PaymentActionFailedException>(() => paymentSystem.Pay(1m, Guid.NewGuid()));

            Assert.Equal("DojoPayAtCounter: no available terminal", ex.Message);
        }
    }
}
