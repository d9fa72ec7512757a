/*
 * Marker command with no data beyond what DomainCommand carries.
 */
using TELTATRO.CQRS.Core.Base;

namespace TELTATRO.DocumentApprover.Core.Domain.Commands;

public sealed class ArchiveApprovalRequest : DomainCommand
{
}
