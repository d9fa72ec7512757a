/*
 * Event for an access attempt without verification, flagging whether the code limit was reached.
 */
using TELTATRO.CQRS.Core.Base;

namespace TELTATRO.DocumentApprover.Core.Domain.Events;

public sealed class TriedToAccessDocumentWithoutVerification : DomainEvent
{
    public string? DeviceID { get; set; }
    public bool VerificationCodeLimitReached { get; set; }
}
