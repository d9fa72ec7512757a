/*
 * Command to pass an approval request from one customer email address to another within a tenant.
 * It carries the subject and content of the email to send and the email sender to send it with.
 * Every value is non-nullable and set only through the constructor. This includes the recipient
 * name, which is nullable in the ApprovalRequestForwarded event.
 */
using TELTATRO.CQRS.Core.Base;
using TELTATRO.DocumentApprover.Core.Services;

namespace TELTATRO.DocumentApprover.Core.Domain.Commands;

public sealed class ForwardApprovalRequest : DomainCommand
{
    public IEmailSender EmailSender { get; }
    public string TenantCode { get; }
    public string FromCustomerEmail { get; }
    public string ToCustomerEmail { get; }
    public string ToCustomerName { get; }
    public string ApprovalRequestEmailSubject { get; }
    public string ApprovalRequestEmailContent { get; }

    public ForwardApprovalRequest(
        IEmailSender emailSender,
        string tenantCode,
        string fromCustomerEmail,
        string toCustomerEmail,
        string toCustomerName,
        string approvalRequestEmailSubject,
        string approvalRequestEmailContent)
    {
        EmailSender = emailSender;
        TenantCode = tenantCode;
        FromCustomerEmail = fromCustomerEmail;
        ToCustomerEmail = toCustomerEmail;
        ToCustomerName = toCustomerName;
        ApprovalRequestEmailSubject = approvalRequestEmailSubject;
        ApprovalRequestEmailContent = approvalRequestEmailContent;
    }
}
