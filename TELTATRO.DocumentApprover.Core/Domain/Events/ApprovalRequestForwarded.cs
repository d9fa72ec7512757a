/*
 * Event recording a forwarded approval request and the sender name and address used. The null!
 * initializers only silence nullable warnings, so those strings must be assigned.
 */
using TELTATRO.CQRS.Core.Base;

namespace TELTATRO.DocumentApprover.Core.Domain.Events;

public sealed class ApprovalRequestForwarded : DomainEvent
{
    public string FromCustomerEmail { get; set; } = null!;
    public string ToCustomerEmail { get; set; } = null!;
    public string? ToCustomerName { get; set; }
    public string? SenderResponseMessage { get; set; }
    public string UsedEmailFromName { get; set; } = null!;
    public string UsedEmailFromAddress { get; set; } = null!;
}
