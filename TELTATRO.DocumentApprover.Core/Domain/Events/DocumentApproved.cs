/*
 * Event recording an approval: the customer and approver, the device, any extra document info, the
 * email response, how the approver authenticated and the approved file.
 */
using TELTATRO.CQRS.Core.Attributes;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.DocumentApprover.Core.Domain.Model.DocumentReferenceParts;

namespace TELTATRO.DocumentApprover.Core.Domain.Events;

public class DocumentApproved : DomainEvent
{
    public string CustomerEmail { get; set; } = null!;
    public string ApproverName { get; set; } = null!;
    public string? DeviceID { get; set; }
    public IDictionary<string, object?>? AdditionalDocumentInfo { get; set; }
    public string? SenderResponseMessage { get; set; }
    
    /// <summary>
    /// When the approval came from a signed-in user session, this contains
    /// the approver's identity subject.
    /// </summary>
    public string? ApproverIdentitySubject { get; set; }
    
    public ApprovalAuthenticationMethod AuthenticationMethod { get; set; }
    /// <summary>
    /// Obsolete, so any read or write raises a compiler warning; ApprovedDocument holds the file
    /// instead.
    /// </summary>
    [Obsolete("Now we should use ApprovedDocument. This property for backward compatibility only.")]
    public string DocumentBase64WithApprovalTimestamp { get; set; } = null!;
    
    /// <summary>
    /// The null! initializer only silences nullable warnings, so this stays null until a value is
    /// assigned.
    /// </summary>
    [FileAttachment("Name", "URL", "ContentType")]
    public RemoteFile ApprovedDocument { get; set; } = null!;
}
