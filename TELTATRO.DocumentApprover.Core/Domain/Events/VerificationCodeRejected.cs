/*
 * Event for a rejected code, flagging whether a new code is needed.
 */
using TELTATRO.CQRS.Core.Base;

namespace TELTATRO.DocumentApprover.Core.Domain.Events;

public sealed class VerificationCodeRejected : DomainEvent
{
    public string? DeviceID { get; set; }
    public bool NewCodeRequired { get; set; }
}
