/*
 * Event for a sent code, holding the code, its expiry, the device, the recipient email and the
 * sender's response message.
 */
using TELTATRO.CQRS.Core.Base;

namespace TELTATRO.DocumentApprover.Core.Domain.Events;

public class VerificationCodeSent : DomainEvent
{
    public string? VerificationCode { get; set; }
    public DateTime VerificationCodeExpirationDate { get; set; }
    public string? DeviceID { get; set; }
    public string? SenderResponseMessage { get; set; }
    public string? CustomerEmail { get; set; }
}
