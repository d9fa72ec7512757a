/*
 * Wires the domain layer for command tests. Commands from the helpers go through a
 * MessageDispatcher over an in-memory event store. Command handlers come from a DocumentReference
 * instance, and event handlers from the core assembly are resolved from a small service provider.
 * Recording doubles replace e-mail, publish/subscribe, hashing, file storage and PDF stamping, and
 * every helper sends under the fixed tenant. The assembly attribute turns off parallel runs, which
 * lets tests swap the static clock safely.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.Extensions.DependencyInjection;
using NodaTime;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.Data.Core.Repositories;
using TELTATRO.DocumentApprover.Core.Domain.Commands;
using TELTATRO.DocumentApprover.Core.Domain.Model;
using TELTATRO.DocumentApprover.Core.ReadModel;
using TELTATRO.DocumentApprover.Core.Services;
using TELTATRO.DocumentApprover.Core.TestSupport;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DocumentApprover.Tests;

/// <summary>
/// The dispatcher, event store and status repository joined as the program joins them, with
/// recording doubles for e-mail, PDF, hashing and file storage.
/// </summary>
public sealed class TestHost
{
	/// <summary>
	/// The single tenant code used by every helper and by the UI host configuration.
	/// </summary>
	public const string Tenant = "T1";
	public InMemoryEventStore EventStore { get; } = new();
	public InMemoryEntityRepository<DocumentStatus> Statuses { get; } = new();
	public MessageDispatcher Dispatcher { get; }
	public ServiceProvider Provider { get; }
	public RecordingEmailSender Email { get; } = new();
	public NoPubSub PubSub { get; } = new();
	public PlainHash Hash { get; } = new();
	public MemoryFileStorage Files { get; } = new();
	public StampingPdf Pdf { get; } = new();

	public TestHost()
	{
		Dispatcher = new MessageDispatcher(EventStore);
		// Command handlers are discovered on a DocumentReference instance.
		Dispatcher.ScanInstanceForCommandHandlers(new DocumentReference());
		// The provider holds only the event store and status repository, and it is built before
		// the scan below because the scan is given it.
		Provider = new ServiceCollection()
			.AddSingleton<IEventStore>(EventStore)
			.AddSingleton<IEntityRepository<DocumentStatus, Guid>>(Statuses)
			.BuildServiceProvider();
		Dispatcher.ScanAssemblyForEventHandlers(TELTATRO.DocumentApprover.Core.AboutMe.Assembly, Provider);
	}

	/// <summary>
	/// Stores the document first, three placeholder bytes unless one is given, so the command can
	/// carry its URI. Each call uses a new revision ID. Returns the aggregate ID.
	/// </summary>
	public async Task<Guid> SendRequest(string customerEmail, Guid? id = null, byte[]? document = null)
	{
		var docID = id ?? Guid.NewGuid();
		var uri = await Files.StoreFile(docID, "doc.pdf", document ?? new byte[] { 1, 2, 3 });
		await Dispatcher.SendCommand(new SendApprovalRequest(Email, PubSub, Tenant, "Please approve", "<a>link</a>", customerEmail,
			"application/pdf", "REC-1", "staff", DateTimeZone.Utc, "C1", "CF1")
		{
			AggregateID = docID,
			DocumentURI = uri,
			DocumentRevisionID = Guid.NewGuid(),
			ApprovalRequestInitiatorName = "Staff Person",
			ApprovalRequestInitiatorEmail = "staff@example.com"
		}, Tenant);
		return docID;
	}

	/// <summary>
	/// The customer is identified by PlainHash of the address; verified sets
	/// IdentityVerificationAlreadyCompleted on the command.
	/// </summary>
	public Task View(Guid docID, string email, string device, bool verified = false)
		=> Dispatcher.SendCommand(new ViewDocument(PubSub, Hash, Email, Tenant, device, Hash.GetStringHash(email), new HtmlString("blurb"), "Your code")
		{ AggregateID = docID, IdentityVerificationAlreadyCompleted = verified }, Tenant);

	public Task EnterCode(Guid docID, string email, string device, string? code)
		=> Dispatcher.SendCommand(new EnterVerificationCode(Hash, PubSub, code, device, Hash.GetStringHash(email)) { AggregateID = docID }, Tenant);

	public Task Approve(Guid docID, string email, IDictionary<string, object?>? info = null)
		=> Dispatcher.SendCommand(new ApproveDocument(Email, PubSub, Hash, Pdf, Tenant, "dev", Hash.GetStringHash(email), "Ann Approver", "Approved", "Thanks", info)
		{ AggregateID = docID, ApprovalRequestFileStorage = Files }, Tenant);

	public async Task<List<DomainEvent>> Events(Guid docID) => (await EventStore.GetEvents(docID, Tenant)).ToList();

	/// <summary>
	/// Returns the code from the latest VerificationCodeSent event; Last throws if no code was ever
	/// sent.
	/// </summary>
	public async Task<string?> LastCode(Guid docID)
		=> (await Events(docID)).OfType<TELTATRO.DocumentApprover.Core.Domain.Events.VerificationCodeSent>().Last().VerificationCode;

	/// <summary>
	/// Builds a real PDF with PdfPig: A4 pages, each with "Page n" in 12-point Helvetica at (100,
	/// 700). pages = 0 gives the zero-page document used by the refusal test.
	/// </summary>
	public static byte[] MakePdf(int pages)
	{
		var builder = new UglyToad.PdfPig.Writer.PdfDocumentBuilder();
		var font = builder.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica);
		for (var i = 1; i <= pages; i++)
		{
			builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText("Page " + i, 12, new UglyToad.PdfPig.Core.PdfPoint(100, 700), font);
		}
		return builder.Build();
	}

	/// <summary>
	/// Rebuilds the aggregate by replaying its stored events.
	/// </summary>
	public Task<DocumentReference> Document(Guid docID) => AggregateFactory.GetHydratedAggregate<DocumentReference>(docID, Tenant, EventStore, Provider);
}

public sealed class RecordingEmailSender : IEmailSender
{
	public List<(string Tenant, string Subject, string Content, string To, (string AttachmentFileName, string AttachmentContentType, string Attachment)[]? Attachments, string? FromName, string? From)> Sent { get; } = new();

	public Task<string> SendEmail(string tenantCode, string subject, string content, string recipientsCSV, string? emailServerUsername = null, string? emailServerPassword = null,
		(string AttachmentFileName, string AttachmentContentType, string Attachment)[]? attachments = null, string? fromName = null, string? fromEmailAddress = null)
	{
		Sent.Add((tenantCode, subject, content, recipientsCSV, attachments, fromName, fromEmailAddress));
		// The response counts after adding, so the second call returns "sent 2".
		return Task.FromResult("sent " + Sent.Count);
	}
}

/// <summary>
/// Publishing does nothing and subscribing throws, so any code path that subscribes fails loudly
/// under this host.
/// </summary>
public sealed class NoPubSub : IPubSub
{
	public IPubSubSubscription Subscribe<T>(Func<T, Task> handler) => throw new NotSupportedException();
	public IPubSubSubscription Subscribe<T>(Action<T> handler) => throw new NotSupportedException();
	public void Publish<T>(T data = default!) { }
	public Task PublishAsync<T>(T data = default!) => Task.CompletedTask;
}

public sealed class PlainHash : IHashService
{
	public string GetStringHash(string inputString) => "h:" + inputString;
	public bool CheckStringHashIsValid(string inputString, string expectedHash) => GetStringHash(inputString) == expectedHash;
}

public sealed class MemoryFileStorage : IApprovalRequestFileStorage, IApprovalRequestFileReader
{
	public Dictionary<Uri, byte[]> Files { get; } = new();

	public Task<Uri> StoreFile(Guid documentApprovalReferenceID, string? fileName, byte[] fileBytes, CancellationToken cancellationToken = default)
	{
		var uri = new Uri($"mem://{documentApprovalReferenceID}/{Files.Count}/{fileName}");
		Files[uri] = fileBytes;
		return Task.FromResult(uri);
	}

	/// <summary>
	/// The dictionary indexer throws KeyNotFoundException for a URI that was never stored.
	/// </summary>
	public Task<byte[]> ReadFile(Uri fileUri, CancellationToken cancellationToken = default) => Task.FromResult(Files[fileUri]);
}

public sealed class StampingPdf : IPDFService
{
	public (float X, float Y)? Position { get; private set; }

	/// <summary>
	/// Records the position the callback picks for margins (36, 40) and font size 12, then appends
	/// the text's UTF-8 bytes to the input, so tests can find the stamp text in the bytes.
	/// </summary>
	public byte[] AddPDFFooter(byte[] pdfData, string text, Func<(float LeftMargin, float BottomMargin, float TemplateFontSize), (float X, float Y)>? getTextPositionWithinFooterBounds)
	{
		Position = getTextPositionWithinFooterBounds!((36, 40, 12));
		return pdfData.Concat(System.Text.Encoding.UTF8.GetBytes(text)).ToArray();
	}
}

internal sealed class MovableDate : IDate
{
	/// <summary>
	/// A settable clock, swapped into DocumentReference.Date to backdate events.
	/// </summary>
	public DateTime UtcNow { get; set; } = DateTime.UtcNow;
}
