// Stand-in for the host program's record of a payment action that a payment system made.
namespace Resto.Front.Api
{
    public sealed class PaymentResult
    {
        public string PaymentId { get; set; }

        public string TerminalId { get; set; }

        /// <summary>
        /// In the currency's smallest unit.
        /// </summary>
        public int Amount { get; set; }

        public string Status { get; set; }
    }
}
