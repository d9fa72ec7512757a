/*
 * Event for an accepted code, with optional device and document revision.
 */
using TELTATRO.CQRS.Core.Base;

namespace TELTATRO.DocumentApprover.Core.Domain.Events;

public class VerificationCodeAccepted : DomainEvent
{
    public string? DeviceID { get; set; }
    public Guid? DocumentRevisionID { get; set; }
}
