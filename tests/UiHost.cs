/*
 * Builds a bUnit context with the services the component library expects from its host:
 * configuration, event store, dispatcher, outbox publisher, logger, status repository, session
 * storage and, optionally, file storage. It then runs DocumentApproverBlick.ConfigureServices over
 * them and scans the core event handlers against the context's services. E-mails land as files in
 * a per-host outbox directory, which Dispose deletes along with the context.
 */
using System.Text.Json;
using Blazored.SessionStorage;
using Bunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Common.Logging;
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.Data.Core.Repositories;
using TELTATRO.DocumentApprover.Core.ReadModel;
using TELTATRO.DocumentApprover.Core.Services;
using TELTATRO.DocumentApprover.UI.Components;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.Workflow;

namespace DocumentApprover.Tests;

/// <summary>
/// A bUnit context with the shell's prerequisites registered and the Blick's own ConfigureServices
/// run over them, the status write handler subscribed after build.
/// </summary>
public sealed class UiHost : IDisposable
{
	public const string PageURL = "http://127.0.0.1/document-approver/approve";
	public BunitContext Context { get; } = new();
	public InMemoryEventStore EventStore { get; } = new();
	public MessageDispatcher Dispatcher { get; }
	public InMemoryEntityRepository<DocumentStatus> Statuses { get; } = new();
	public MemoryFileStorage Files { get; } = new();
	public MemorySessionStorage SessionStorage { get; } = new();
	public string Outbox { get; } = Path.Combine(Path.GetTempPath(), "outbox-" + Guid.NewGuid().ToString("N"));

	public UiHost(Guid? widgetDocument = null, bool registerFileStorage = true)
	{
		// This timeout is static, so raising it to ten seconds applies to every bUnit context.
		BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(10);
		Dispatcher = new MessageDispatcher(EventStore);
		var services = Context.Services;
		services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
		{
			["DocumentApproverBlick:TenantCode"] = TestHost.Tenant,
			["DocumentApproverBlick:ApprovalRequestPageURL"] = PageURL,
			["DocumentApproverBlick:VerificationCodeEmailSubject"] = "Your code",
			["DocumentApproverBlick:DocumentApprovedEmailConfirmationSubject"] = "Approved",
			["DocumentApproverBlick:DocumentApprovedEmailConfirmationContent"] = "<p>Thanks</p>",
			["DocumentApproverBlick:DefaultDocumentReferenceAggregateID"] = (widgetDocument ?? Guid.Empty).ToString(),
		}).Build());
		services.AddSingleton<IEventStore>(EventStore);
		services.AddSingleton<IMessageDispatcher>(Dispatcher);
		services.AddSingleton<IServiceBusPublisherFactory<Saga>>(new OutboxPublisherFactory(Outbox));
		services.AddSingleton<IErrorLogger>(new RecordingLogger());
		services.AddSingleton<IEntityRepository<DocumentStatus, Guid>>(Statuses);
		services.AddSingleton<ISessionStorageService>(SessionStorage);
		// Passing false leaves IApprovalRequestFileStorage unregistered.
		if (registerFileStorage)
		{
			services.AddSingleton<IApprovalRequestFileStorage>(Files);
		}
		new DocumentApproverBlick().ConfigureServices(services);
		// Loose mode makes JS calls without a setup return defaults instead of failing, while
		// still recording them as invocations.
		Context.JSInterop.Mode = JSRuntimeMode.Loose;
		// Handler scanning comes last, so it resolves from the container after ConfigureServices
		// has added its registrations.
		Dispatcher.ScanAssemblyForEventHandlers(TELTATRO.DocumentApprover.Core.AboutMe.Assembly, Context.Services);
	}

	public T Get<T>() where T : notnull => Context.Services.GetRequiredService<T>();

	/// <summary>
	/// Files are sorted by path for a stable order; the result is an empty array when nothing has
	/// been written yet.
	/// </summary>
	public string[] Emails() => Directory.Exists(Outbox) ? Directory.GetFiles(Outbox).OrderBy(q => q).Select(File.ReadAllText).ToArray() : Array.Empty<string>();

	/// <summary>
	/// Sends a request through the program's own RequestApprover and gives back its secret link.
	/// </summary>
	public async Task<(Guid DocumentID, string Link)> SendRequest(string email, string contentType = "application/pdf", Guid? documentID = null)
	{
		// Stores a one-page PDF under the document ID, then sends through the request service
		// resolved from the container and returns that request's URL.
		var docID = documentID ?? Guid.NewGuid();
		var uri = await Files.StoreFile(docID, "doc.pdf", TestHost.MakePdf(1));
		var result = await Get<TELTATRO.DocumentApprover.UI.Components.Services.IRequestApprover>().SendApprovalRequestEmail(TestHost.Tenant, docID, Guid.NewGuid(), PageURL, "Please approve",
			email, "Customer", "REC-1", "C1", "CF1", "FRIENDLY-1", info => $"<a href='{info.ApprovalRequestPageUniqueURL}'>Approve</a>", uri, contentType, NodaTime.DateTimeZone.Utc,
			"staff", "Staff Person", "staff@example.com");
		return (docID, result.ApprovalRequestURL);
	}

	public void Dispose()
	{
		Context.Dispose();
		if (Directory.Exists(Outbox))
		{
			Directory.Delete(Outbox, true);
		}
	}
}

public sealed class MemorySessionStorage : ISessionStorageService
{
	private readonly Dictionary<string, string> _items = new();

	public ValueTask<bool> ContainKeyAsync(string key, CancellationToken cancellationToken = default) => ValueTask.FromResult(_items.ContainsKey(key));

	public ValueTask<T?> GetItemAsync<T>(string key, CancellationToken cancellationToken = default)
		=> ValueTask.FromResult(_items.TryGetValue(key, out var json) ? JsonSerializer.Deserialize<T>(json) : default);

	public ValueTask SetItemAsync<T>(string key, T data, CancellationToken cancellationToken = default)
	{
		_items[key] = JsonSerializer.Serialize(data);
		return ValueTask.CompletedTask;
	}
}
