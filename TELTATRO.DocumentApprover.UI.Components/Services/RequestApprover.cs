/*
 * Turns approval requests and forwards into dispatched commands. Each public method builds a
 * secret page link for the recipient's email, hands it to the caller's content function to produce
 * the email body, and packs body and details into a command along with the email sender. It then
 * sends the command through the message dispatcher and returns the link. Link and body are fixed
 * before dispatch, so command handling cannot change them.
 */
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.DocumentApprover.Core.Domain.Commands;
using TELTATRO.DocumentApprover.Core.Services;
using TELTATRO.DocumentApprover.UI.Components.Model;

namespace TELTATRO.DocumentApprover.UI.Components.Services;

internal sealed class RequestApprover(
	IEmailSender emailSender,
	ISecretApprovalRequestPageLinkBuilder secretApprovalRequestPageLinkBuilder,
	IPubSub pubSub,
	IMessageDispatcher messageDispatcher) : IRequestApprover
{
	private readonly IEmailSender _emailSender = emailSender;
	private readonly ISecretApprovalRequestPageLinkBuilder _secretApprovalRequestPageLinkBuilder = secretApprovalRequestPageLinkBuilder;
	private readonly IPubSub _pubSub = pubSub;
	private readonly IMessageDispatcher _messageDispatcher = messageDispatcher;

	public async Task<SendApprovalRequestEmailResult> SendApprovalRequestEmail(
		string tenantCode,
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
		NodaTime.DateTimeZone approvalTimezone,
		string? approvalRequestInitiatorUsername,
		string approvalRequestInitiatorName,
		string approvalRequestInitiatorEmail)
	{
		// The link must exist first, because the content function on the next line receives it to
		// build the email body.
		var approvalRequestPageLink = GenerateApprovalRequestPageLink(documentReferenceID, documentRevisionID, customerEmail, approvalRequestPageURL);
		var emailContent = approvalRequestEmailContentFunc(new ApprovalRequestPageInfo(approvalRequestPageLink));

		// The command carries the email sender and pub-sub instances together with the data. A
		// fresh ID identifies this command, and AggregateID targets the document reference.
		var command = new SendApprovalRequest(_emailSender,
			_pubSub,
			tenantCode?.Trim(),
			approvalRequestEmailSubject,
			emailContent,
			customerEmail,
			documentContentType,
			externalSystemRecordID,
			approvalRequestInitiatorUsername,
			approvalTimezone,
			customerID,
			customerFriendlyID,
			externalSystemRecordFriendlyID,
			customerName)
		{
			ID = Guid.NewGuid(),
			AggregateID = documentReferenceID,
			ApprovalRequestInitiatorName = approvalRequestInitiatorName,
			ApprovalRequestInitiatorEmail = approvalRequestInitiatorEmail,
			DocumentURI = storedDocumentURI,
			DocumentRevisionID = documentRevisionID
		};

		// The tenant code is trimmed here as in the command, so " t1 " and "t1" address the same
		// tenant, and a null code stays null. CancellationToken.None means the caller cannot
		// cancel the dispatch.
		await _messageDispatcher.SendCommand(command, tenantCode?.Trim(), CancellationToken.None);

		// Reached only after dispatch completes. If SendCommand throws, the exception propagates
		// and no link is returned.
		return new SendApprovalRequestEmailResult
		{
			ApprovalRequestURL = approvalRequestPageLink
		};
	}

	public async Task<ForwardApprovalRequestResult> ForwardApprovalRequest(
		string tenantCode,
		Guid documentReferenceID,
		Guid? documentRevisionID,
		string approvalRequestPageURL,
		string approvalRequestEmailSubject,
		string forwardFromCustomerEmail,
		string forwardToCustomerName,
		string forwardToCustomerEmail,
		Func<ApprovalRequestPageInfo, string> approvalRequestEmailContentFunc,
		string? createdBy)
	{
		// Here the link is built for the forward-to address, and a null revision ID is passed to
		// the link builder unchanged.
		var approvalRequestPageLink = GenerateApprovalRequestPageLink(documentReferenceID, documentRevisionID, forwardToCustomerEmail, approvalRequestPageURL);
		var emailContent = approvalRequestEmailContentFunc(new ApprovalRequestPageInfo(approvalRequestPageLink));

		// Unlike the send command, this one gets no pub-sub service, and it records the initiating
		// user in CreatedBy.
		var command = new ForwardApprovalRequest(_emailSender,
			tenantCode?.Trim(),
			forwardFromCustomerEmail,
			forwardToCustomerEmail,
			forwardToCustomerName,
			approvalRequestEmailSubject,
			emailContent
		)
		{
			ID = Guid.NewGuid(),
			AggregateID = documentReferenceID,
			CreatedBy = createdBy
		};

		await _messageDispatcher.SendCommand(command, tenantCode?.Trim(), CancellationToken.None);

		return new ForwardApprovalRequestResult()
		{
			ApprovalRequestURL = approvalRequestPageLink
		};
	}

	/// <summary>
	/// Both flows build their links through this one method, from the same kind of inputs.
	/// </summary>
	private string GenerateApprovalRequestPageLink(
		Guid documentReferenceID,
		Guid? documentRevisionID,
		string customerEmail,
		string approvalRequestPageURL)
	{
		return _secretApprovalRequestPageLinkBuilder.BuildCompleteSecretLink(documentReferenceID, documentRevisionID, customerEmail, approvalRequestPageURL);
	}
}
