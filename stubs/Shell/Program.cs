/*
 * Stand-in for the shell program that loads the Blick (no registry serves it): registers the
 * Blick's prerequisites with in-memory and folder-backed stand-ins, lets the Blick configure its
 * services, serves its pages with interactive server rendering, and hosts one staff page.
 */
using Blazored.SessionStorage;
using Shell;
using Shell.Components;
using TELTATRO.Common.Logging;
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.Data.Core.Repositories;
using TELTATRO.DocumentApprover.Core.ReadModel;
using TELTATRO.DocumentApprover.Core.Services;
using TELTATRO.DocumentApprover.Infrastructure.StartupExtensions;
using TELTATRO.DocumentApprover.UI.Components;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.Workflow;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();
var settings = builder.Configuration.GetSection("Shell");
string Folder(string key) => Path.Combine(builder.Environment.ContentRootPath, settings[key]!);

var eventStore = new InMemoryEventStore();
var messageDispatcher = new MessageDispatcher(eventStore);
var errorLogger = new ConsoleErrorLogger();
var documentStatuses = new InMemoryEntityRepository<DocumentStatus>();
var fileStorage = new FolderApprovalRequestFileStorage(Folder("FilesFolder"));

builder.Services.AddSingleton<IEventStore>(eventStore);
builder.Services.AddSingleton<IMessageDispatcher>(messageDispatcher);
builder.Services.AddSingleton<IServiceBusPublisherFactory<Saga>>(new OutboxPublisherFactory(Folder("OutboxFolder")));
builder.Services.AddSingleton<IErrorLogger>(errorLogger);
builder.Services.AddSingleton<IEntityRepository<DocumentStatus, Guid>>(documentStatuses);
builder.Services.AddScoped<ISessionStorageService, SessionStorageService>();
builder.Services.AddSingleton<IApprovalRequestFileStorage>(fileStorage);

var blick = new DocumentApproverBlick();
builder.Services.AddSingleton(blick);
blick.ConfigureServices(builder.Services);

builder.Services.AddOldApprovalReqeustsArchiverHostedService(
	builder.Configuration["DocumentApproverBlick:TenantCode"]!,
	documentStatuses,
	errorLogger,
	messageDispatcher,
	eventStore,
	() => Task.FromResult(settings.GetValue<int>("ArchiveAfterDays")),
	settings.GetValue<int>("ArchiverDelayMinutes"));

builder.Services.AddRazorComponents().AddInteractiveServerComponents();

var app = builder.Build();
messageDispatcher.ScanAssemblyForEventHandlers(TELTATRO.DocumentApprover.Core.AboutMe.Assembly, app.Services);

app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>()
	.AddInteractiveServerRenderMode()
	.AddAdditionalAssemblies(typeof(DocumentApproverBlick).Assembly);
app.Run();
