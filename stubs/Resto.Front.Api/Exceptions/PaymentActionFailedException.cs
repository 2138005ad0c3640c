// Stand-in for the host program's exception for a failed payment action: its message is what
// the cashier is shown.
using System;

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool canRetry)
            : base(message)
        {
        }
    }
}
