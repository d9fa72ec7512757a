/*
 * Bundles everything needed to approve a document in one command: the tenant, approver and device
 * details, the confirmation email subject and content, and the email, publish/subscribe, PDF,
 * hashing and file storage services. The constructor fills the core values.
 * ApprovalRequestFileStorage must be given in an object initializer. The identity subject,
 * authentication method and timestamp generator are optional extras set the same way.
 */
using TELTATRO.CQRS.Core.Base;
using TELTATRO.DocumentApprover.Core.Domain.Model.DocumentReferenceParts;
using TELTATRO.DocumentApprover.Core.Services;
using NodaTime;

namespace TELTATRO.DocumentApprover.Core.Domain.Commands;

public sealed class ApproveDocument : DomainCommand
{
    public string TenantCode { get; }
    public string ApproverName { get; }
    public IEmailSender EmailSender { get; }
    public string DocumentApprovedEmailConfirmationSubject { get; }
    public string DocumentApprovedEmailConfirmationContent { get; }
    /// <summary>
    /// Optional function that takes a tuple of two strings and a NodaTime ZonedDateTime and returns
    /// a string; it stays null unless assigned.
    /// </summary>
    public Func<(string, string, ZonedDateTime), string>? CustomDocumentTimestampGeneratorFunc { get; set; }
    public IPubSub PubSub { get; }
    public IPDFService PDFService { get; }
    public string? DeviceID { get; }
    public IDictionary<string, object?>? AdditionalDocumentInfo { get; }
    public string HashedCustomerEmail { get; }
    public IHashService HashService { get; }
    /// <summary>
    /// The required modifier makes the compiler reject any construction that leaves out this
    /// initializer.
    /// </summary>
    public required IApprovalRequestFileStorage ApprovalRequestFileStorage { get; init; }
    public string? ApproverIdentitySubject { get; init; }
    /// <summary>
    /// Defaults to EmailedVerificationCode, enum value 0, when no initializer sets it.
    /// </summary>
    public ApprovalAuthenticationMethod AuthenticationMethod { get; init; }

    public ApproveDocument(IEmailSender emailSender, IPubSub pubSub, IHashService hashService, IPDFService pdfService, string tenantCode, string? deviceID, string hashedCustomerEmail,
        string approverName, string documentApprovedEmailConfirmationSubject,
        string documentApprovedEmailConfirmationContent, IDictionary<string, object?>? additionalDocumentInfo = null)
    {
        TenantCode = tenantCode;
        DeviceID = deviceID;
        EmailSender = emailSender;
        PubSub = pubSub;
        HashService = hashService;
        PDFService = pdfService;
        HashedCustomerEmail = hashedCustomerEmail;
        ApproverName = approverName;
        DocumentApprovedEmailConfirmationSubject = documentApprovedEmailConfirmationSubject;
        DocumentApprovedEmailConfirmationContent = documentApprovedEmailConfirmationContent;
        AdditionalDocumentInfo = additionalDocumentInfo;
    }
}
