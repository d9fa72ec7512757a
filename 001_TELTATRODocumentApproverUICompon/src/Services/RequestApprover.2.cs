using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.DocumentApprover.Core.Domain.Commands;
using TELTATRO.DocumentApprover.Core.Services;
using TELTATRO.DocumentApprover.Core.TestSupport;
using TELTATRO.DocumentApprover.UI.Components.Model;
using NodaTime;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TELTATRO.DocumentApprover.UI.Components.Services
{
    internal sealed class RequestApprover : IRequestApprover
    {
        private readonly IEmailSender _emailSender;
        private readonly ISecretApprovalRequestPageLinkBuilder _secretApprovalRequestPageLinkBuilder;
        private readonly IPubSub _pubSub;
        private readonly IMessageDispatcher _messageDispatcher;

        public RequestApprover(IEmailSender emailSender,
            ISecretApprovalRequestPageLinkBuilder secretApprovalRequestPageLinkBuilder,
            IPubSub pubSub,
            IMessageDispatcher messageDispatcher)
        {
            _emailSender = emailSender;
            _secretApprovalRequestPageLinkBuilder = secretApprovalRequestPageLinkBuilder;
            _pubSub = pubSub;
            _messageDispatcher = messageDispatcher;
        }

        public async Task<SendApprovalRequestEmailResult> SendApprovalRequestEmail(string tenantCode,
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
            string approvalRequestInitiatorEmail)
        {
            var approvalRequestPageLink = GenerateApprovalRequestPageLink(documentReferenceID, documentRevisionID, customerEmail, approvalRequestPageURL);
            var emailContent = approvalRequestEmailContentFunc(new ApprovalRequestPageInfo(approvalRequestPageLink));

            var sendApprovalRequest = new SendApprovalRequest(_emailSender, _pubSub, tenantCode?.Trim(), approvalRequestEmailSubject, emailContent, customerEmail, documentContentType, externalSystemRecordID, approvalRequestInitiatorUsername, approvalTimezone, customerID, customerFriendlyID, externalSystemRecordFriendlyID, customerName)
            {
                ID = Guid.NewGuid(),
                AggregateID = documentReferenceID,

                ApprovalRequestInitiatorName = approvalRequestInitiatorName,
                ApprovalRequestInitiatorEmail = approvalRequestInitiatorEmail,
                DocumentURI = storedDocumentURI,
                DocumentRevisionID = documentRevisionID
            };

            await _messageDispatcher.SendCommand(sendApprovalRequest, tenantCode?.Trim(), CancellationToken.None);

            return new SendApprovalRequestEmailResult
            {
                ApprovalRequestURL = approvalRequestPageLink
            };
        }

        public async Task<ForwardApprovalRequestResult> ForwardApprovalRequest(string tenantCode,
            Guid documentReferenceID,
            Guid? documentRevisionID,
            string approvalRequestPageURL,
            string approvalRequestEmailSubject,
            string forwardFromCustomerEmail,
            string forwardToCustomerName,
            string forwardToCustomerEmail,
            Func<ApprovalRequestPageInfo, string> approvalRequestEmailContentFunc,
            string createdBy)
        {
            var approvalRequestPageLink = GenerateApprovalRequestPageLink(documentReferenceID, documentRevisionID, forwardToCustomerEmail, approvalRequestPageURL);
            var emailContent = approvalRequestEmailContentFunc(new ApprovalRequestPageInfo(approvalRequestPageLink));

            var forwardApprovalRequest = new ForwardApprovalRequest(_emailSender, tenantCode?.Trim(), forwardFromCustomerEmail, forwardToCustomerEmail, forwardToCustomerName, approvalRequestEmailSubject, emailContent)
            {
                ID = Guid.NewGuid(),
                AggregateID = documentReferenceID,
                CreatedBy = createdBy
            };

            await _messageDispatcher.SendCommand(forwardApprovalRequest, tenantCode?.Trim(), CancellationToken.None);
            return new ForwardApprovalRequestResult { ApprovalRequestURL = approvalRequestPageLink };
        }

        private string GenerateApprovalRequestPageLink(Guid documentReferenceID, Guid? documentRevisionID, string customerEmail, string approvalRequestPageURL)
        {
            return _secretApprovalRequestPageLinkBuilder.BuildCompleteSecretLink(documentReferenceID, documentRevisionID, customerEmail, approvalRequestPageURL);
        }
    }
}
