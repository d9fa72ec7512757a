/*
 * Command to record an approval that refers to an existing approval, identified by
 * SourceApprovalID within a tenant. The repository used to look up document references is
 * required, so it must be supplied in an object initializer.
 */
using TELTATRO.CQRS.Core.Base;
using TELTATRO.DocumentApprover.Core.Repositories;

namespace TELTATRO.DocumentApprover.Core.Domain.Commands;

public sealed class ApproveDocumentByReference : DomainCommand
{
    public string TenantCode { get; }
    public Guid SourceApprovalID { get; }
    public string? SourceReferenceFriendlyID { get; }
    public required IDocumentReferenceRepository DocumentReferenceRepository { get; init; }
    public string? ExternalSystemRecordID { get; init; }
    public string? ExternalSystemRecordFriendlyID { get; init; }
    /// <summary>
    /// Like the two external record IDs above, this stays null unless set at initialization.
    /// </summary>
    public Guid? DocumentRevisionID { get; init; }

    public ApproveDocumentByReference(string tenantCode, Guid sourceApprovalID, string? sourceReferenceFriendlyID)
    {
        TenantCode = tenantCode;
        SourceApprovalID = sourceApprovalID;
        SourceReferenceFriendlyID = sourceReferenceFriendlyID;
    }
}
