using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.Common.Logging;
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
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Syncfusion.Blazor;
using Syncfusion.Blazor.Popups;
using System;

namespace TELTATRO.DocumentApprover.UI.Components.StartupExtensions
{
    public static class ComponentDependenciesSetup
    {
        public static void AddDocumentApproverComponents(this IServiceCollection services,
            IMessageDispatcher messageDispatcher,
            Func<IServiceProvider, IApprovalRequestFileStorage> buildApprovalRequestFileStorage,
            string hashServiceSalt = "b3-doc-approver",
            bool isDebugMode = false,
            IRequestApprover customRequestApprover = null)
        {
            services.ThrowIfServiceNotRegestered<IServiceBusPublisherFactory<Saga>>();
            services.ThrowIfServiceNotRegestered<TELTATRO.CQRS.Core.EventStore.IEventStore>();
            services.ThrowIfServiceNotRegestered<IMessageDispatcher>();
            services.ThrowIfServiceNotRegestered<Blazored.SessionStorage.ISessionStorageService>();
            services.ThrowIfServiceNotRegestered<IErrorLogger>();

            // Add all command handlers for the domain model jazz
            messageDispatcher.ScanInstanceForCommandHandlers(new DocumentReference());

            // These singletons need to share state, although the legacy implemetnation
            // did not have them scoped to user, so this is a test-only thing
            services.TryAddSingleton<IEmailSender>(provider => new EmailSender(provider.GetRequiredService<IServiceBusPublisherFactory<Saga>>(), isDebugMode, provider.GetRequiredService<IErrorLogger>()));

            services.TryAddSingleton<IPubSub, PubSub>();
            services.TryAddSingleton<IHashService>(new HashService(hashServiceSalt));
            services.TryAddSingleton<ISecretApprovalRequestPageLinkBuilder, SecretApprovalRequestPageLinkBuilder>();
            services.TryAddSingleton<IPDFService>(new PDFService());

            services.TryAddSingleton<IApprovalRequestFileStorage>(buildApprovalRequestFileStorage);
            services.TryAddTransient<IDocumentReferenceRepository, DocumentReferenceRepository>();

            // The request approver needs to be transient due to SyncFusion crashing over member-data.
            if (customRequestApprover == null)
                services.AddTransient<IRequestApprover, RequestApprover>();
            else
                services.AddTransient<IRequestApprover>(sp => customRequestApprover);

            // Misc
            services.TryAddSingleton<IGuidGenerator, GuidGenerator>();
            services.TryAddScoped<IDialogService, DialogServiceWrapper>();
            services.TryAddScoped<SfDialogService>();
        }

        /// <summary>
        /// Registers minimal services required for DocumentApprover to generate HTML emails safely (in message-bus scenarios).
        /// </summary>
        public static void AddDocumentApproverMinimalComponents(this IServiceCollection services,
           IMessageDispatcher messageDispatcher,
           string hashServiceSalt = "b3-doc-approver",
           bool isDebugMode = false,
           IRequestApprover customRequestApprover = null)
        {
            services.ThrowIfServiceNotRegestered<IServiceBusPublisherFactory<Saga>>();
            services.ThrowIfServiceNotRegestered<TELTATRO.CQRS.Core.EventStore.IEventStore>();
            services.ThrowIfServiceNotRegestered<IMessageDispatcher>();
            services.ThrowIfServiceNotRegestered<IErrorLogger>();

            // Add all command handlers for the domain model jazz
            messageDispatcher.ScanInstanceForCommandHandlers(new DocumentReference());

            // These singletons need to share state, although the legacy implemetnation
            // did not have them scoped to user, so this is a test-only thing
            services.TryAddSingleton<IEmailSender>(provider => new EmailSender(provider.GetRequiredService<IServiceBusPublisherFactory<Saga>>(), isDebugMode, provider.GetRequiredService<IErrorLogger>()));

            services.TryAddSingleton<IPubSub, PubSub>();
            services.TryAddSingleton<IHashService>(new HashService(hashServiceSalt));
            services.TryAddSingleton<ISecretApprovalRequestPageLinkBuilder, SecretApprovalRequestPageLinkBuilder>();
            services.TryAddSingleton<IPDFService>(new PDFService());

            services.TryAddTransient<IDocumentReferenceRepository, DocumentReferenceRepository>();

            // The request approver needs to be transient due to SyncFusion crashing over member-data.
            if (customRequestApprover == null)
                services.AddTransient<IRequestApprover, RequestApprover>();
            else
                services.AddTransient<IRequestApprover>(sp => customRequestApprover);

            // Misc
            services.TryAddSingleton<IGuidGenerator, GuidGenerator>();
            services.TryAddScoped<IDialogService, DialogServiceWrapper>();
            services.TryAddScoped<SfDialogService>();
        }
    }
}
