/*
 * Signals that an approval request was forwarded too many times, using two fixed messages passed
 * to SimpleFriendlyException.
 */
using TELTATRO.Common.ErrorHandling.Exceptions;

namespace TELTATRO.DocumentApprover.Core.Domain.Model;

public sealed class TooManyApprovalRequestForwardsException : SimpleFriendlyException
{
    /// <summary>
    /// This constructor takes no arguments, so every instance carries the same two messages.
    /// </summary>
    public TooManyApprovalRequestForwardsException()
        : base("Five approval request forwards were already sent for this document within the last hour.",
               "This approval request was forwarded too many times. Try again in an hour.")
    {
    }
}
