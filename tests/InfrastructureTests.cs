/*
 * Tests the infrastructure adapters with real dependencies: the outbox-backed e-mail sender, the
 * PDF footer stamper, the salted secret approval link, the in-process publish/subscribe hub, the
 * event-sourced document repository, the archiving hosted service, and a full approval that stores
 * a stamped PDF and mails it. Each test instance gets its own temporary outbox directory and
 * recording logger, and Dispose deletes the directory. The archiver test swaps the static
 * DocumentReference.Date clock and restores it in a finally block. Tests in this assembly run one
 * at a time, so that swap cannot leak into another running test.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TELTATRO.Common.Logging;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.DocumentApprover.Core.Domain.Commands;
using TELTATRO.DocumentApprover.Core.Domain.Events;
using TELTATRO.DocumentApprover.Core.Domain.Model;
using TELTATRO.DocumentApprover.Core.ReadModel;
using TELTATRO.DocumentApprover.Core.TestSupport;
using TELTATRO.DocumentApprover.Infrastructure;
using TELTATRO.DocumentApprover.Infrastructure.StartupExtensions;
using TELTATRO.Messaging.Core.ServiceBus;
using UglyToad.PdfPig;

namespace DocumentApprover.Tests;

public class InfrastructureTests : IDisposable
{
	/// <summary>
	/// The GUID makes the folder unique to each test instance, so one test's outbox files never add
	/// to another test's Directory.GetFiles count.
	/// </summary>
	private readonly string _outbox = Path.Combine(Path.GetTempPath(), "outbox-" + Guid.NewGuid().ToString("N"));
	private readonly RecordingLogger _logger = new();

	public void Dispose()
	{
		if (Directory.Exists(_outbox))
		{
			Directory.Delete(_outbox, true);
		}
	}

	/// <summary>
	/// Every sender built here writes into the same per-test outbox, so the single-file assertions
	/// count sends made through all of them.
	/// </summary>
	private TELTATRO.DocumentApprover.Core.Services.IEmailSender Sender() => new EmailSender(new OutboxPublisherFactory(_outbox), false, _logger);

	[Fact]
	public async Task EmailSender_WritesOneOutboxFilePerEmail()
	{
		var response = await Sender().SendEmail("T1", "Subject", "<p>Body</p>", "a@example.com", null, null,
			new[] { ("Approval.pdf", "application/pdf", "QUJD") }, "Staff", "staff@example.com");

		// Assert.Single also proves that exactly one file was written for the one e-mail.
		var file = Assert.Single(Directory.GetFiles(_outbox));
		// The returned response must name the outbox file, which ties the call to the file it
		// wrote.
		Assert.Contains(Path.GetFileName(file), response);
		var json = File.ReadAllText(file);
		foreach (var expected in new[] { "\"T1\"", "a@example.com", "\"Subject\"", "<p>Body</p>", "\"Staff\"", "staff@example.com", "Approval.pdf", "QUJD" })
		{
			Assert.Contains(expected, json);
		}
		// An empty tenant code and a whitespace-only recipient list are both expected to be
		// refused with ArgumentNullException.
		await Assert.ThrowsAsync<ArgumentNullException>(() => Sender().SendEmail("", "S", "C", "a@example.com"));
		await Assert.ThrowsAsync<ArgumentNullException>(() => Sender().SendEmail("T1", "S", "C", " "));
	}

	[Fact]
	public void PDFService_StampsEveryPageInBlue_AndRefusesAnEmptyPdf()
	{
		// The position callback returns the footer's left margin and a Y of 0, so the stamp should
		// land in the bottom strip of each page.
		var stamped = new PDFService().AddPDFFooter(TestHost.MakePdf(2), "Approved by Ann", info => (info.LeftMargin, 0));

		using var document = PdfDocument.Open(stamped);
		Assert.Equal(2, document.NumberOfPages);
		foreach (var page in document.GetPages())
		{
			Assert.Contains("Approved by Ann", page.Text);
			// MakePdf pages hold only "Page n", which has no capital A, so the first "A" on the
			// page is the stamp's first letter.
			var first = page.Letters.First(q => q.Value == "A");
			Assert.InRange(first.StartBaseLine.X, 1, page.Width);
			// Y between 1 and 60 points shows the text sits just above the bottom edge rather than
			// at the callback's raw 0.
			Assert.InRange(first.StartBaseLine.Y, 1, 60);
			Assert.Equal("RGB: (0, 0, 1)", first.Color.ToString());
		}
		// A zero-page PDF must fail; any exception type is accepted.
		Assert.ThrowsAny<Exception>(() => new PDFService().AddPDFFooter(TestHost.MakePdf(0), "x", info => (0, 0)));
	}

	[Fact]
	public void SecretLink_ValidatesAndGivesBackItsParts_AndRefusesAnAlteredLink()
	{
		var hash = new HashService("salt");
		var builder = new SecretApprovalRequestPageLinkBuilder(hash);
		var docID = Guid.NewGuid();
		var revisionID = Guid.NewGuid();

		var link = builder.BuildCompleteSecretLink(docID, revisionID, "a@example.com", "http://127.0.0.1/document-approver/approve");
		Assert.True(builder.TestIfLinkIsValid(link, out var gotDoc, out var gotRevision, out var gotEmail));
		// The e-mail comes back as the salted hash of the address, never as plain text.
		Assert.Equal((docID, revisionID, hash.GetStringHash("a@example.com")), (gotDoc, gotRevision, gotEmail));
		Assert.Equal(gotEmail, builder.GetHashedCustomerEmailFromLink(link));

		// A link built with a null revision must still validate and give back a null revision.
		var withoutRevision = builder.BuildCompleteSecretLink(docID, null, "a@example.com", "http://127.0.0.1/approve");
		Assert.True(builder.TestIfLinkIsValid(withoutRevision, out _, out var noRevision, out _));
		Assert.Null(noRevision);

		var query = new Uri(link).Query.TrimStart('?').Split('&');
		// The broken links are a tampered hash value, the same link with its scheme and host
		// stripped, and three links that each drop one of the did, ce or hash parameters.
		var broken = new List<string> { link.Replace("hash=", "hash=x"), link.Replace("http://127.0.0.1", "") };
		broken.AddRange(new[] { "did=", "ce=", "hash=" }.Select(key => "http://127.0.0.1/approve?" + string.Join("&", query.Where(q => !q.StartsWith(key)))));
		Assert.All(broken, q => Assert.False(builder.TestIfLinkIsValid(q, out _, out _, out _)));
	}

	[Fact]
	public async Task PubSub_DeliversByRuntimeType_StopsAfterUnsubscribe_AndAwaitsAsyncHandlers()
	{
		var pubSub = new TELTATRO.DocumentApprover.Infrastructure.PubSub();
		var received = new List<VerificationCodeSent>();
		var subscription = pubSub.Subscribe<VerificationCodeSent>(received.Add);
		// Typed as the DomainEvent base, so delivery to the VerificationCodeSent subscriber must
		// match on the runtime type, not the static one.
		DomainEvent sent = new VerificationCodeSent { ID = Guid.NewGuid() };

		pubSub.Publish(sent);
		subscription.Unsubscribe();
		// This second publish comes after Unsubscribe; Assert.Single below proves it reached
		// nobody.
		pubSub.Publish(sent);
		Assert.Same(sent, Assert.Single(received));

		var finished = false;
		// The flag is set only after a 50 ms delay, so it is true right after PublishAsync only if
		// PublishAsync awaited the handler.
		var asyncSubscription = pubSub.Subscribe<VerificationCodeSent>(async _ => { await Task.Delay(50); finished = true; });
		await pubSub.PublishAsync(sent);
		asyncSubscription.Unsubscribe();
		Assert.True(finished);
	}

	[Fact]
	public async Task DocumentReferenceRepository_HydratesByTrimmedTenantCode()
	{
		var host = new TestHost();
		var docID = await host.SendRequest("a@example.com");

		// The tenant is padded with spaces to show the repository trims it before reading the
		// stream; the cast makes the call go through the interface.
		var document = await ((TELTATRO.DocumentApprover.Core.Repositories.IDocumentReferenceRepository)new DocumentReferenceRepository(host.EventStore, host.Provider)).GetDocument($" {TestHost.Tenant} ", docID);

		Assert.Equal(("a@example.com", docID), (document!.Customers.Single().CustomerEmail, document.AggregateID));
	}

	[Fact]
	public async Task Archiver_ArchivesOldRequests_SkipsStatusesWithoutStream_AndSurvivesAFailingPass()
	{
		var host = new TestHost();
		// The clock is moved back ten days while the old request is sent, so its events carry an
		// old date; the finally block restores the real clock before the new request.
		DocumentReference.Date = new MovableDate { UtcNow = DateTime.UtcNow.AddDays(-10) };
		Guid oldID;
		try
		{
			oldID = await host.SendRequest("old@example.com");
		}
		finally
		{
			DocumentReference.Date = new DateWrapper();
		}
		var newID = await host.SendRequest("new@example.com");
		// This status row has no event stream behind it and is dated 20 days back; the archiver
		// must leave it unarchived.
		var orphan = new DocumentStatus { _id = Guid.NewGuid(), LatestEventDateTime = DateTime.UtcNow.AddDays(-20) };
		await host.Statuses.Upsert(orphan);

		var passes = 0;
		var builder = Host.CreateApplicationBuilder();
		builder.Services.AddOldApprovalReqeustsArchiverHostedService(TestHost.Tenant, host.Statuses, _logger, host.Dispatcher, host.EventStore,
			async () =>
			{
				await Task.Delay(20);
				// The delegate throws on its first call and returns 5 on every later call, so the
				// service must log the failure and run further passes.
				return ++passes == 1 ? throw new InvalidOperationException("first pass fails") : 5;
			}, 0);
		using var app = builder.Build();
		await app.StartAsync();
		// Polls up to 400 times at 25 ms, about ten seconds, until the old request is archived,
		// then stops the host.
		for (var i = 0; i < 400 && !(await host.Statuses.GetByID(oldID))!.IsArchived; i++)
		{
			await Task.Delay(25);
		}
		await app.StopAsync();

		Assert.True((await host.Statuses.GetByID(oldID))!.IsArchived);
		// Archiving appends ApprovalRequestArchived as the last event in the old request's stream.
		Assert.IsType<ApprovalRequestArchived>((await host.Events(oldID)).Last());
		Assert.False((await host.Statuses.GetByID(newID))!.IsArchived);
		Assert.False((await host.Statuses.GetByID(orphan._id))!.IsArchived);
		Assert.Contains(_logger.Errors, q => q.Message == "first pass fails");
	}

	[Fact]
	public async Task ApproveDocument_WithRealServices_StoresStampedPdf_AndQueuesConfirmationWithIt()
	{
		var host = new TestHost();
		var hash = new HashService("salt");
		var docID = await host.SendRequest("a@example.com", document: TestHost.MakePdf(2));

		// Uses the real sender, salted hash and PDF service with a fresh PubSub; the customer is
		// identified by the salted hash of the address.
		await host.Dispatcher.SendCommand(new ApproveDocument(Sender(), new TELTATRO.DocumentApprover.Infrastructure.PubSub(), hash, new PDFService(), TestHost.Tenant, "dev", hash.GetStringHash("a@example.com"),
			"Ann Approver", "Approved", "<p>Thanks</p>") { AggregateID = docID, ApprovalRequestFileStorage = host.Files }, TestHost.Tenant);

		var approved = Assert.IsType<DocumentApproved>((await host.Events(docID)).Last());
		// The URL in the DocumentApproved event is the key into the in-memory store, so this reads
		// back the stamped copy that was saved.
		using var pdf = PdfDocument.Open(host.Files.Files[new Uri(approved.ApprovedDocument.URL)]);
		Assert.All(pdf.GetPages(), page => Assert.Matches("Approved .* By Ann Approver \\(a@example.com\\)", page.Text));
		// The confirmation e-mail written to the outbox must carry the approval PDF as an
		// attachment named Approval.pdf.
		Assert.Contains("\"AttachmentFileName\": \"Approval.pdf\"", File.ReadAllText(Assert.Single(Directory.GetFiles(_outbox))));
	}
}

/// <summary>
/// A logger double that keeps every exception passed to the error log for assertions and ignores
/// system-log messages.
/// </summary>
public sealed class RecordingLogger : IErrorLogger
{
	public List<Exception> Errors { get; } = new();
	public void AddToSystemLog(string message, LogMetaData? metaData = null) { }
	public void AddToErrorLog(Exception exception, LogMetaData? metaData = null) => Errors.Add(exception);
}
