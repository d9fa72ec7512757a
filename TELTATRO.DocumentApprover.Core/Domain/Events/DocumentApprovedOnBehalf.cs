/*
 * Records a staff approval made on the customer's behalf, with its authentication method, optional
 * note and name, document revision and external record IDs. Every property has a public setter.
 */
using TELTATRO.CQRS.Core.Base;
using TELTATRO.DocumentApprover.Core.Domain.Model.DocumentReferenceParts;

namespace TELTATRO.DocumentApprover.Core.Domain.Events;

public sealed class DocumentApprovedOnBehalf : DomainEvent
{
    public ApprovalAuthenticationMethod AuthenticationMethod { get; set; }

    public string? Note { get; set; }

    public string? OnBehalfOfName { get; set; }

    public Guid? DocumentRevisionID { get; set; }

    public string? ExternalSystemRecordID { get; set; }

    public string? ExternalSystemRecordFriendlyID { get; set; }
}
