/*
 * Registers the document approver's services in the DI container, in a full variant and in a
 * minimal one that needs no session storage and registers no file storage. Both first check
 * prerequisite services, then register this library's command handlers with the given dispatcher,
 * then add services. Most services are added with TryAdd, so registrations the host already made
 * take precedence. Callers therefore register the prerequisites, and any overrides, before calling
 * either method.
 */
using TELTATRO.Common.Logging;
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.DocumentApprover.Core.Domain.Model;
using TELTATRO.DocumentApprover.Core.Extensions;
using TELTATRO.DocumentApprover.Core.Repositories;
using TELTATRO.DocumentApprover.Core.Services;
using TELTATRO.DocumentApprover.Core.TestSupport;
using TELTATRO.DocumentApprover.Infrastructure;
using TELTATRO.DocumentApprover.UI.Components.Services;
using TELTATRO.DocumentApprover.UI.Components.TestSupport;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.Workflow;
using Blazored.SessionStorage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Syncfusion.Blazor.Popups;
using SecretApprovalRequestPageLinkBuilder = TELTATRO.DocumentApprover.Infrastructure.SecretApprovalRequestPageLinkBuilder;

namespace TELTATRO.DocumentApprover.UI.Components.StartupExtensions;

using PubSub = TELTATRO.DocumentApprover.Infrastructure.PubSub;

public static class ComponentDependenciesSetup
{
	/// <summary>
	/// Full setup. The file storage factory is registered as a singleton, so it runs once, on the
	/// first resolution of IApprovalRequestFileStorage.
	/// </summary>
	public static void AddDocumentApproverComponents(this IServiceCollection services
		, IMessageDispatcher messageDispatcher
		, Func<IServiceProvider, IApprovalRequestFileStorage> buildApprovalRequestFileStorage
		, string hashServiceSalt = "<hash-service-salt>"
		, bool isDebugMode = false
		, IRequestApprover? customRequestApprover = null)
	{
		// These checks come before any registration, so the listed prerequisites must already be
		// in the collection when this method is called.
		services.ThrowIfServiceNotRegistered<IServiceBusPublisherFactory<Saga>>();
		services.ThrowIfServiceNotRegistered<IEventStore>();
		services.ThrowIfServiceNotRegistered<IMessageDispatcher>();
		services.ThrowIfServiceNotRegistered<ISessionStorageService>();
		services.ThrowIfServiceNotRegistered<IErrorLogger>();

		// scan for command handlers from the assembly where aggregate is located - note, that this assembly should always contain only one aggregate and all its command handlers
		// for even further scoping, you can use assemblies for different bounded contexts
		messageDispatcher.ScanInstanceForCommandHandlers(new DocumentReference());

		// The factory delays building EmailSender until its first resolution, when the publisher
		// factory and error logger are taken from the container.
		services.TryAddSingleton<IEmailSender>(provider =>
			new EmailSender(provider.GetRequiredService<IServiceBusPublisherFactory<Saga>>(), isDebugMode, provider.GetRequiredService<IErrorLogger>()));

		services.TryAddSingleton<IPubSub, PubSub>();
		// HashService is built right away with the given salt, and that one instance serves the
		// whole app unless the host registered its own.
		services.TryAddSingleton<IHashService>(new HashService(hashServiceSalt));
		services.TryAddSingleton<ISecretApprovalRequestPageLinkBuilder, SecretApprovalRequestPageLinkBuilder>();
		services.TryAddSingleton<IPDFService>(new PDFService());
		services.TryAddSingleton<IApprovalRequestFileStorage>(buildApprovalRequestFileStorage);
		services.TryAddTransient<IDocumentReferenceRepository, DocumentReferenceRepository>();

		// Unlike the TryAdd calls, AddTransient always appends. Single-service resolution returns
		// the last registration, so an IRequestApprover the host registered earlier is overridden.
		// A custom approver comes back as the same instance on every resolution despite the
		// transient lifetime.
		if (customRequestApprover is null)
			services.AddTransient<IRequestApprover, RequestApprover>();
		else
			services.AddTransient<IRequestApprover>(sp => customRequestApprover);

		services.TryAddSingleton<IGuidGenerator, GuidGenerator>();
		// Scoped, so each scope gets its own wrapper and SfDialogService. The order of these two
		// lines doesn't matter, because dependencies are resolved when the wrapper is created.
		services.TryAddScoped<IDialogService, DialogServiceWrapper>();
		services.TryAddScoped<SfDialogService>();
	}

	/// <summary>
	/// Same as the full setup, but it does not check for session storage and does not register
	/// IApprovalRequestFileStorage, so the host must supply that service to anything that needs it.
	/// </summary>
	public static void AddDocumentApproverMinimalComponents(this IServiceCollection services
		, IMessageDispatcher messageDispatcher
		, string hashServiceSalt = "<hash-service-salt>"
		, bool isDebugMode = false
		, IRequestApprover? customRequestApprover = null)
	{
		services.ThrowIfServiceNotRegistered<IServiceBusPublisherFactory<Saga>>();
		services.ThrowIfServiceNotRegistered<IEventStore>();
		services.ThrowIfServiceNotRegistered<IMessageDispatcher>();
		services.ThrowIfServiceNotRegistered<IErrorLogger>();
		
		// scan for command handlers from the assembly where aggregate is located - note, that this assembly should always contain only one aggregate and all its command handlers
		// for even further scoping, you can use assemblies for different bounded contexts
		messageDispatcher.ScanInstanceForCommandHandlers(new DocumentReference());

		services.TryAddSingleton<IEmailSender>(provider =>
			new EmailSender(provider.GetRequiredService<IServiceBusPublisherFactory<Saga>>(), isDebugMode, provider.GetRequiredService<IErrorLogger>()));

		services.TryAddSingleton<IPubSub, PubSub>();
		services.TryAddSingleton<IHashService>(new HashService(hashServiceSalt));
		services.TryAddSingleton<ISecretApprovalRequestPageLinkBuilder, SecretApprovalRequestPageLinkBuilder>();
		services.TryAddSingleton<IPDFService>(new PDFService());
		services.TryAddTransient<IDocumentReferenceRepository, DocumentReferenceRepository>();

		if (customRequestApprover is null)
			services.AddTransient<IRequestApprover, RequestApprover>();
		else
			services.AddTransient<IRequestApprover>(sp => customRequestApprover);

		services.TryAddSingleton<IGuidGenerator, GuidGenerator>();
		services.TryAddScoped<IDialogService, DialogServiceWrapper>();
		services.TryAddScoped<SfDialogService>();
	}
}
