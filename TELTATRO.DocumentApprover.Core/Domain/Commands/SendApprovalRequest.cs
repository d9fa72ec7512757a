/*
 * Bundles the data for sending an approval request email about one document revision. That covers
 * the customer's identity and address, the document's location and content type, and the external
 * record it relates to. It also holds the tenant's email text, the initiator, the time zone, and
 * the email and publish/subscribe services. Most values come through the constructor, whose
 * trailing customer and friendly-ID parameters default to null. DocumentURI and DocumentRevisionID
 * are required init properties. The initiator's display name and email can be set afterwards.
 */
using TELTATRO.CQRS.Core.Base;
using TELTATRO.DocumentApprover.Core.Services;
using NodaTime;

namespace TELTATRO.DocumentApprover.Core.Domain.Commands;

public sealed class SendApprovalRequest : DomainCommand
{
    public string? CustomerID { get; }
    public string? CustomerFriendlyID { get; }
    public string CustomerEmail { get; }
    public string? CustomerName { get; }
    public string DocumentContentType { get; }
    public required Uri DocumentURI { get; init; }
    public required Guid DocumentRevisionID { get; init; }
    /// <summary>
    /// Declared nullable, yet the matching constructor parameter is a non-nullable string, so under
    /// nullable analysis callers must pass a value.
    /// </summary>
    public string? ExternalSystemRecordID { get; }
    public string? ExternalSystemRecordFriendlyID { get; }
    public string TenantCode { get; }
    public string ApprovalRequestEmailSubject { get; }
    public string ApprovalRequestEmailContent { get; }
    
    /// <summary>
    /// The time zone used for the approval, e.g. to show a human-readable approval timestamp.
    /// </summary>
    public DateTimeZone ApprovalTimeZone { get; }
    public IPubSub PubSub { get; }
    public IEmailSender EmailSender { get; }
    public string ApprovalRequestInitiatorUsername { get; }
    /// <summary>
    /// Mutable so these initiator details can be filled in after construction; they stay null
    /// otherwise.
    /// </summary>
    public string? ApprovalRequestInitiatorName { get; set; }
    public string? ApprovalRequestInitiatorEmail { get; set; }
    public SendApprovalRequest(IEmailSender emailSender, IPubSub pubSub, string tenantCode, string approvalRequestEmailSubject,
        string approvalRequestEmailContent, string customerEmail,
        string documentContentType, string externalSystemRecordID, string approvalRequestInitiatorUsername, DateTimeZone approvalTimeZone,
        string? customerID = null,
        string? customerFriendlyID = null, string? externalSystemRecordFriendlyID = null, string? customerName = null)
    {
        EmailSender = emailSender;
        PubSub = pubSub;
        TenantCode = tenantCode;
        CustomerEmail = customerEmail;
        DocumentContentType = documentContentType;
        ExternalSystemRecordID = externalSystemRecordID;
        ApprovalRequestEmailSubject = approvalRequestEmailSubject;
        ApprovalRequestEmailContent = approvalRequestEmailContent;
        ApprovalRequestInitiatorUsername = approvalRequestInitiatorUsername;
        ApprovalTimeZone = approvalTimeZone;
        CustomerID = customerID;
        CustomerFriendlyID = customerFriendlyID;
        ExternalSystemRecordFriendlyID = externalSystemRecordFriendlyID;
        CustomerName = customerName;
    }
}
