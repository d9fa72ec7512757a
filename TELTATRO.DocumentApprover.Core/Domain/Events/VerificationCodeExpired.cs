/*
 * Event marking an expired verification code for an optional device.
 */
using TELTATRO.CQRS.Core.Base;

namespace TELTATRO.DocumentApprover.Core.Domain.Events;

public sealed class VerificationCodeExpired : DomainEvent
{
    public string? DeviceID { get; set; }
}
