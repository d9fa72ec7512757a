/*
 * Event recording an approval made by reference, mirroring the identifiers of the
 * ApproveDocumentByReference command plus the authentication method used.
 */
using TELTATRO.CQRS.Core.Base;
using TELTATRO.DocumentApprover.Core.Domain.Model.DocumentReferenceParts;

namespace TELTATRO.DocumentApprover.Core.Domain.Events;

public sealed class DocumentApprovedByReference : DomainEvent
{
    public ApprovalAuthenticationMethod AuthenticationMethod { get; set; }

    public Guid SourceApprovalID { get; set; }

    public string? SourceReferenceFriendlyID { get; set; }

    public Guid? DocumentRevisionID { get; set; }

    public string? ExternalSystemRecordID { get; set; }

    public string? ExternalSystemRecordFriendlyID { get; set; }
}
