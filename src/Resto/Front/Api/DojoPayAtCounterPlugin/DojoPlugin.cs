using Resto.Front.Api.DojoPayAtCounterPlugin.Api;
using Resto.Front.Api.DojoPayAtCounterPlugin.Properties;
using System.Threading;

namespace Resto.Front.Api.DojoPayAtCounterPlugin
{
    /// <summary>
    /// The class that the host creates: connects to the Dojo API and registers the payment
    /// processor. Dispose takes the registration back and closes the connection.
    /// </summary>
    public sealed class DojoPlugin : IPlugin
    {
        private readonly CancellationTokenSource cancellation = new();
        private readonly ApiClient apiClient = new(DojoSettings.Default.AccountName, DojoSettings.Default.ApiKey);
        private readonly DojoPaymentProcessor paymentProcessor;

        public DojoPlugin()
        {
            apiClient.StartAsync(cancellation.Token).GetAwaiter().GetResult();
            paymentProcessor = new DojoPaymentProcessor(apiClient);
            PluginContext.RegisterPaymentSystem(paymentProcessor);
        }

        public void Dispose()
        {
            PluginContext.UnregisterPaymentSystem(paymentProcessor);
            // The close comes first: a cancelled receive aborts the socket, which then cannot close.
            apiClient.Dispose();
            cancellation.Cancel();
        }
    }
}
