/*
 * Declares an asynchronous contract for two operations on a tenant's document approval requests,
 * each returning its own result type inside a Task. Both take a page URL, an email subject and a
 * caller-supplied function that maps ApprovalRequestPageInfo to the string passed as the email
 * content.
 */
using TELTATRO.DocumentApprover.UI.Components.Model;
using NodaTime;
using System;
using System.Threading.Tasks;

namespace TELTATRO.DocumentApprover.UI.Components.Services
{
    public interface IRequestApprover
    {
        /// <summary>
        /// Unlike SendApprovalRequestEmail, the revision ID here is nullable, so a forward may be
        /// requested without naming a revision.
        /// </summary>
        Task<ForwardApprovalRequestResult> ForwardApprovalRequest(string tenantCode,
            Guid documentReferenceID,
            Guid? documentRevisionID,
            string approvalRequestPageURL,
            string approvalRequestEmailSubject,
            string forwardFromCustomerEmail,
            string forwardToCustomerName,
            string forwardToCustomerEmail,
            Func<ApprovalRequestPageInfo, string> approvalRequestEmailContentFunc,
            string createdBy);

        /// <summary>
        /// The stored document arrives as a Uri plus its content type, and the approval timezone is
        /// a NodaTime DateTimeZone.
        /// </summary>
        Task<SendApprovalRequestEmailResult> SendApprovalRequestEmail(string tenantCode,
            Guid documentReferenceID,
            Guid documentRevisionID,
            string approvalRequestPageURL,
            string approvalRequestEmailSubject,
            string customerEmail,
            string customerName,
            string externalSystemRecordID,
            string customerID,
            string customerFriendlyID,
            string externalSystemRecordFriendlyID,
            Func<ApprovalRequestPageInfo, string> approvalRequestEmailContentFunc,
            Uri storedDocumentURI,
            string documentContentType,
            DateTimeZone approvalTimezone,
            string approvalRequestInitiatorUsername,
            string approvalRequestInitiatorName,
            string approvalRequestInitiatorEmail);
    }
}
