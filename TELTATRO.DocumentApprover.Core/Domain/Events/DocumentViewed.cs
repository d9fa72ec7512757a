/*
 * Event marking a document view, optionally tagged with a device ID.
 */
using TELTATRO.CQRS.Core.Base;

namespace TELTATRO.DocumentApprover.Core.Domain.Events;

public class DocumentViewed : DomainEvent
{
    public string? DeviceID { get; set; }
}
