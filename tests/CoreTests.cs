/*
 * Runs the document-approval commands against a TestHost and reads back the event stream, the
 * status read model, sent emails and stored files. Each test first sends a request, then drives
 * view, code, approve, forward or archive steps through the host's helpers or its dispatcher, and
 * checks which events were appended and in what order. Limits are checked by counting: five codes
 * or forwards in an hour pass and the sixth is refused, and the fifth wrong code demands a new
 * one. Refused input surfaces as SimpleFriendlyException, apart from the forward limit, which has
 * its own exception type.
 */
using TELTATRO.Common.ErrorHandling.Exceptions;
using TELTATRO.DocumentApprover.Core.Domain.Commands;
using TELTATRO.DocumentApprover.Core.Domain.Events;
using TELTATRO.DocumentApprover.Core.Domain.Model;
using TELTATRO.DocumentApprover.Core.ReadModel;
using TELTATRO.DocumentApprover.Core.TestSupport;

namespace DocumentApprover.Tests;

public class CoreTests
{
	/// <summary>
	/// xUnit builds the class once per test, so each test starts from an empty host.
	/// </summary>
	private readonly TestHost _host = new();
	private const string Customer = "cust@example.com";

	[Fact]
	public async Task SendApprovalRequest_EmailsCustomerFromInitiator_AndWritesStatusRow()
	{
		var docID = await _host.SendRequest(Customer);

		var mail = Assert.Single(_host.Email.Sent);
		Assert.Equal((Customer, "Staff Person", "staff@example.com", TestHost.Tenant), (mail.To, mail.FromName, mail.From, mail.Tenant));
		var status = await _host.Statuses.GetByID(docID);
		Assert.NotNull(status);
		Assert.Equal(("REC-1", "C1", false, nameof(ApprovalConfirmationEmailSent)), (status!.ExternalSystemRecordID, status.ContactIDsCSV, status.IsApproved, status.LatestEventName));
	}

	[Fact]
	public async Task ViewDocument_Unverified_RecordsAttemptAndEmailsCode_VerifiedRecordsView()
	{
		var docID = await _host.SendRequest(Customer);

		await _host.View(docID, Customer, "d1");
		// Skip(1) passes over the request's own event; an unverified view must then append exactly
		// a refused attempt followed by a sent code.
		Assert.Equal(new[] { typeof(TriedToAccessDocumentWithoutVerification), typeof(VerificationCodeSent) }, (await _host.Events(docID)).Skip(1).Select(q => q.GetType()));
		Assert.Contains(await _host.LastCode(docID), _host.Email.Sent.Last().Content);

		// A verified view appends IdentityVerified and DocumentViewed and sends no email, so the
		// count stays at two: the request and the code.
		await _host.View(docID, Customer, "d1", verified: true);
		Assert.Equal(new[] { typeof(IdentityVerified), typeof(DocumentViewed) }, (await _host.Events(docID)).TakeLast(2).Select(q => q.GetType()));
		Assert.Equal(2, _host.Email.Sent.Count);
	}

	[Fact]
	public async Task ViewDocument_SixthCodeWithinAnHour_IsRefused()
	{
		var docID = await _host.SendRequest(Customer);
		// Six unverified views from different devices each ask for a code; only the sixth is
		// flagged VerificationCodeLimitReached, and it gets no code, which leaves five
		// VerificationCodeSent events.
		for (var i = 0; i < 6; i++)
		{
			await _host.View(docID, Customer, "device" + i);
		}

		var attempts = (await _host.Events(docID)).OfType<TriedToAccessDocumentWithoutVerification>().ToList();
		Assert.Equal(new[] { false, false, false, false, false, true }, attempts.Select(q => q.VerificationCodeLimitReached));
		Assert.Equal(5, (await _host.Events(docID)).OfType<VerificationCodeSent>().Count());
	}

	[Fact]
	public async Task SendVerificationCode_EmailsCode_AndUnknownCustomerIsRefused()
	{
		var docID = await _host.SendRequest(Customer);
		// The command fixes the code through VerificationCodeOverride so that the email can be
		// checked for 123456, and it names the customer by a hash of the address.
		SendVerificationCode Command(string email) => new(_host.Email, _host.PubSub, _host.Hash, TestHost.Tenant, "d1", _host.Hash.GetStringHash(email), "Code", new("blurb"))
		{ AggregateID = docID, VerificationCodeOverride = "123456" };

		await _host.Dispatcher.SendCommand(Command(Customer), TestHost.Tenant);
		Assert.Equal((Customer, "Code"), (_host.Email.Sent.Last().To, _host.Email.Sent.Last().Subject));
		Assert.Contains("123456", _host.Email.Sent.Last().Content);
		Assert.Equal(Customer, (await _host.Events(docID)).OfType<VerificationCodeSent>().Single().CustomerEmail);

		// A hash of an address that is not on the request is refused.
		await Assert.ThrowsAsync<SimpleFriendlyException>(() => _host.Dispatcher.SendCommand(Command("other@example.com"), TestHost.Tenant));
	}

	[Fact]
	public async Task EnterVerificationCode_RightCode_AcceptsVerifiesAndViews()
	{
		var docID = await _host.SendRequest(Customer);
		await _host.View(docID, Customer, "d1");

		await _host.EnterCode(docID, Customer, "d1", await _host.LastCode(docID));

		Assert.Equal(new[] { typeof(VerificationCodeAccepted), typeof(IdentityVerified), typeof(DocumentViewed) }, (await _host.Events(docID)).TakeLast(3).Select(q => q.GetType()));
		// An address that is not on the request throws, whatever code it gives.
		await Assert.ThrowsAsync<SimpleFriendlyException>(() => _host.EnterCode(docID, "other@example.com", "d1", "wrong"));
	}

	[Fact]
	public async Task EnterVerificationCode_FifthWrongCodeLocksTheDevice()
	{
		var docID = await _host.SendRequest(Customer);
		await _host.View(docID, Customer, "d1");
		// Five wrong codes set NewCodeRequired on the fifth; the right code entered after that is
		// still rejected with NewCodeRequired, so no VerificationCodeAccepted appears.
		for (var i = 0; i < 5; i++)
		{
			await _host.EnterCode(docID, Customer, "d1", "wrong");
		}
		await _host.EnterCode(docID, Customer, "d1", await _host.LastCode(docID));

		var rejections = (await _host.Events(docID)).OfType<VerificationCodeRejected>().Select(q => q.NewCodeRequired);
		Assert.Equal(new[] { false, false, false, false, true, true }, rejections);
		Assert.Empty((await _host.Events(docID)).OfType<VerificationCodeAccepted>());
	}

	[Fact]
	public async Task EnterVerificationCode_ExpiredCode_IsReportedExpired()
	{
		var docID = await _host.SendRequest(Customer);
		await _host.View(docID, Customer, "d1");
		// DocumentReference.Date is a static clock, so the test moves it eight days ahead and
		// restores a DateWrapper in finally; otherwise later tests in the run would see the
		// shifted time.
		var clock = new MovableDate { UtcNow = DateTime.UtcNow.AddDays(8) };
		DocumentReference.Date = clock;
		try
		{
			await _host.EnterCode(docID, Customer, "d1", await _host.LastCode(docID));
		}
		finally
		{
			DocumentReference.Date = new DateWrapper();
		}

		Assert.IsType<VerificationCodeExpired>((await _host.Events(docID)).Last());
	}

	[Fact]
	public async Task ApproveDocument_StoresStampedPdf_EmailsIt_AndRecordsApprover()
	{
		var docID = await _host.SendRequest(Customer);

		await _host.Approve(docID, Customer, new Dictionary<string, object?> { ["PO"] = "42" });

		var approved = Assert.IsType<DocumentApproved>((await _host.Events(docID)).Last());
		// Files is keyed by the Uri in the approval event; the stored bytes, read as UTF-8, must
		// contain the "By name (email)" stamp.
		var stamped = System.Text.Encoding.UTF8.GetString(_host.Files.Files[new Uri(approved.ApprovedDocument.URL)]);
		Assert.Contains($"By Ann Approver ({Customer})", stamped);
		Assert.Equal((36f, 0f), _host.Pdf.Position);
		var attachment = Assert.Single(_host.Email.Sent.Last().Attachments!);
		Assert.Equal(("Approval.pdf", "application/pdf"), (attachment.AttachmentFileName, attachment.AttachmentContentType));
		var status = (await _host.Statuses.GetByID(docID))!;
		Assert.Equal((true, "Ann Approver", Customer), (status.IsApproved, status.ApproverNamesCSV, status.ApproverEmailsCSV));
		// Extra approval fields are stored serialised in AdditionalInfoJSON.
		Assert.Contains("\"PO\":\"42\"", status.AdditionalInfoJSON);
	}

	[Fact]
	public async Task ApproveDocument_ReservedKeyIsRefused_AndArchivedRequestYieldsNothing()
	{
		var docID = await _host.SendRequest(Customer);
		// approvedonbehalf is refused as a field key, and so is approval from an address not on
		// the request.
		await Assert.ThrowsAsync<SimpleFriendlyException>(() => _host.Approve(docID, Customer, new Dictionary<string, object?> { ["approvedonbehalf"] = 1 }));
		await Assert.ThrowsAsync<SimpleFriendlyException>(() => _host.Approve(docID, "other@example.com"));

		// Once archived, Approve neither throws nor appends anything, so the event count stays the
		// same.
		await _host.Dispatcher.SendCommand(new ArchiveApprovalRequest { AggregateID = docID, CreatedBy = "archiver" }, TestHost.Tenant);
		Assert.True((await _host.Statuses.GetByID(docID))!.IsArchived);
		var count = (await _host.Events(docID)).Count;
		await _host.Approve(docID, Customer);
		Assert.Equal(count, (await _host.Events(docID)).Count);
	}

	[Fact]
	public async Task ApproveDocument_OfARequestStoredInline_ServesTheStampedCopy()
	{
		var docID = Guid.NewGuid();
		// The request event carries the document inline as base64; after approval,
		// GetDocumentBytes must return the stamped copy rather than the three raw bytes.
		await _host.EventStore.AppendEvent(new ApprovalConfirmationEmailSent
		{
			ID = Guid.NewGuid(), AggregateID = docID, CustomerEmail = Customer, DocumentBase64 = Convert.ToBase64String(new byte[] { 1, 2, 3 }),
			DocumentContentType = "application/pdf", ApprovalTimeZoneId = "UTC"
		}, TestHost.Tenant);

		await _host.Approve(docID, Customer);

		var bytes = await (await _host.Document(docID)).GetDocumentBytes(_host.Files);
		Assert.Contains($"By Ann Approver ({Customer})", System.Text.Encoding.UTF8.GetString(bytes));
	}

	[Fact]
	public async Task ApproveDocumentByReference_NeedsAnApprovedSource()
	{
		var source = await _host.SendRequest(Customer);
		var target = await _host.SendRequest("two@example.com");
		var repository = new Repository(_host);
		ApproveDocumentByReference Command() => new(TestHost.Tenant, source, "SRC") { AggregateID = target, CreatedBy = "staff", DocumentReferenceRepository = repository };

		// Referencing a source that is not yet approved throws; once the source is approved, the
		// target gets DocumentApprovedByReference, and its row lists the command's CreatedBy as
		// the approver.
		await Assert.ThrowsAsync<SimpleFriendlyException>(() => _host.Dispatcher.SendCommand(Command(), TestHost.Tenant));
		await _host.Approve(source, Customer);
		await _host.Dispatcher.SendCommand(Command(), TestHost.Tenant);

		Assert.Equal(source, Assert.IsType<DocumentApprovedByReference>((await _host.Events(target)).Last()).SourceApprovalID);
		Assert.Equal("staff", (await _host.Statuses.GetByID(target))!.ApproverNamesCSV);
	}

	[Fact]
	public async Task ApproveDocumentOnBehalf_MarksStatusRow_UntilTheCustomerApproves()
	{
		var docID = await _host.SendRequest(Customer);

		await _host.Dispatcher.SendCommand(new ApproveDocumentOnBehalf(TestHost.Tenant, " by phone ", "Bob") { AggregateID = docID, CreatedBy = "staff" }, TestHost.Tenant);
		// The note is trimmed in the row, so " by phone " becomes "by phone".
		var mark = (await _host.Statuses.GetByID(docID))!.GetApprovalOnBehalf();
		Assert.Equal(("staff", "by phone", "Bob"), (mark!.RecordedBy, mark.Note, mark.OnBehalfOfName));
		// A second on-behalf command, this time without a note, is refused.
		await Assert.ThrowsAsync<SimpleFriendlyException>(() => _host.Dispatcher.SendCommand(new ApproveDocumentOnBehalf(TestHost.Tenant, null) { AggregateID = docID, CreatedBy = "staff" }, TestHost.Tenant));

		await _host.Approve(docID, Customer);
		// A customer's own approval removes the on-behalf mark from the row.
		Assert.Null((await _host.Statuses.GetByID(docID))!.GetApprovalOnBehalf());
	}

	[Fact]
	public async Task ForwardApprovalRequest_ReaddressesCustomer_AndSixthWithinAnHourThrows()
	{
		var docID = await _host.SendRequest(Customer);
		var from = Customer;
		// from follows the chain, so each forward is sent from the address reached last; after
		// five forwards the only customer is new5, and a sixth forward throws the forward-limit
		// exception.
		for (var i = 1; i <= 5; i++)
		{
			var to = $"new{i}@example.com";
			await _host.Dispatcher.SendCommand(new ForwardApprovalRequest(_host.Email, TestHost.Tenant, from, to, "New " + i, "Fwd", "body") { AggregateID = docID }, TestHost.Tenant);
			from = to;
		}

		var document = await _host.Document(docID);
		Assert.Equal(("new5@example.com", "New 5"), (document.Customers.Single().CustomerEmail, document.Customers.Single().CustomerName));
		Assert.Equal(("new5@example.com", "staff@example.com"), (_host.Email.Sent.Last().To, _host.Email.Sent.Last().From));
		await Assert.ThrowsAsync<TooManyApprovalRequestForwardsException>(() => _host.Dispatcher.SendCommand(
			new ForwardApprovalRequest(_host.Email, TestHost.Tenant, from, "six@example.com", "Six", "Fwd", "body") { AggregateID = docID }, TestHost.Tenant));
	}

	/// <summary>
	/// Serves references by loading the host's document for the given ID; tenantCode and the token
	/// are not used.
	/// </summary>
	private sealed class Repository(TestHost host) : TELTATRO.DocumentApprover.Core.Repositories.IDocumentReferenceRepository
	{
		public async Task<DocumentReference?> GetDocument(string tenantCode, Guid documentReferenceID, CancellationToken cancellationToken = default) => await host.Document(documentReferenceID);
	}
}
