/*
 * Carries a staff request to record a customer's approval of a document. The tenant code, note and
 * name come through the constructor.
 */
using TELTATRO.CQRS.Core.Base;

namespace TELTATRO.DocumentApprover.Core.Domain.Commands;

public sealed class ApproveDocumentOnBehalf : DomainCommand
{
    public string TenantCode { get; }
    public string? Note { get; }
    public string? OnBehalfOfName { get; }
    public string? ExternalSystemRecordID { get; init; }
    public string? ExternalSystemRecordFriendlyID { get; init; }
    public Guid? DocumentRevisionID { get; init; }

    /// <summary>
    /// The name defaults to null, so a caller may pass only the tenant code and the note.
    /// </summary>
    public ApproveDocumentOnBehalf(string tenantCode, string? note, string? onBehalfOfName = null)
    {
        TenantCode = tenantCode;
        Note = note;
        OnBehalfOfName = onBehalfOfName;
    }
}
