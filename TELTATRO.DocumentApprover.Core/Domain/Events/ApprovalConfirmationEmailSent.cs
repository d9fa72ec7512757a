/*
 * Event recording the customer, document revision, external record, initiator and time zone of an
 * approval request, plus the email sender's response message.
 */
using TELTATRO.CQRS.Core.Attributes;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.DocumentApprover.Core.Domain.Model.DocumentReferenceParts;

namespace TELTATRO.DocumentApprover.Core.Domain.Events;

public class ApprovalConfirmationEmailSent : DomainEvent
{
    public string? CustomerID { get; set; }
    public string? CustomerFriendlyID { get; set; }
    public string CustomerEmail { get; set; }
    public string? CustomerName { get; set; }

    /// <summary>
    /// Kept for older consumers only, because DocumentForApproval replaces both; any use raises a
    /// compiler warning.
    /// </summary>
    [Obsolete("Use DocumentForApproval instead. This property for backward compatibility only.")]
    public string? DocumentBase64 { get; set; }
    [Obsolete("Use DocumentForApproval instead. This property for backward compatibility only.")]
    public string? DocumentContentType { get; set; }

    public Guid? DocumentRevisionID { get; set; }
    /// <summary>
    /// The attribute arguments match the RemoteFile property names for the file name, URL and
    /// content type.
    /// </summary>
    [FileAttachment("Name", "URL", "ContentType")]
    public RemoteFile? DocumentForApproval { get; set; }

    public string? ExternalSystemRecordID { get; set; }
    public string? ExternalSystemRecordFriendlyID { get; set; }
    
    public string? SenderResponseMessage { get; set; }
    /// <summary>
    /// A time zone identifier string, rather than the DateTimeZone object that SendApprovalRequest
    /// holds.
    /// </summary>
    public string ApprovalTimeZoneId { get; set; }
    public string? ApprovalRequestInitiatorName { get; set; }
    public string? ApprovalRequestInitiatorEmail { get; set; }
}
