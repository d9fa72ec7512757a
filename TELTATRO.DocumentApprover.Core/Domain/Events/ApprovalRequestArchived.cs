/*
 * Event with no fields of its own, marking an archived approval request.
 */
using TELTATRO.CQRS.Core.Base;

namespace TELTATRO.DocumentApprover.Core.Domain.Events;

public sealed class ApprovalRequestArchived : DomainEvent
{
}
