/*
 * Registers the old approval request archiver as a hosted service for one tenant. The repository,
 * logger, dispatcher, event store and threshold callback are captured from the arguments, not
 * resolved from the container. The default delay of 1 * 60 * 24 minutes runs the archiver once a
 * day.
 */
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.Data.Core.Repositories;
using TELTATRO.DocumentApprover.Core.ReadModel;
using TELTATRO.DocumentApprover.Infrastructure.HostedServices;
using TELTATRO.Common.Logging;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;

namespace TELTATRO.DocumentApprover.Infrastructure.StartupExtensions;

public static class ServicesSetup
{
    public static void AddOldApprovalReqeustsArchiverHostedService(
        this IServiceCollection services,
        string tenantCode,
        IEntityRepository<DocumentStatus, Guid> documentStatusRepo,
        IErrorLogger errorLogger,
        IMessageDispatcher messageDispatcher,
        IEventStore eventStore,        
        Func<Task<int>> getDaysCountWhenApprovalRequestConsideredAsOld,
        int delayBetweenExecutionsInMinutes = 1 * 60 * 24)
    {
        // The factory ignores the service provider it receives, so the hosted service always uses
        // the exact instances passed in here. The host starts it when the application starts.
        services.AddHostedService(q => new OldApprovalReqeustsArchiver(
            tenantCode, 
            documentStatusRepo, 
            errorLogger, 
            messageDispatcher, 
            eventStore, 
            getDaysCountWhenApprovalRequestConsideredAsOld, 
            delayBetweenExecutionsInMinutes));
    }
}
