/*
 * Registers the old-approval-request archiver as a hosted service and passes the tenant,
 * repository, logger, dispatcher, event store, day-count lookup and interval straight to its
 * constructor.
 */
using TELTATRO.Data.Core.Repositories;
using TELTATRO.DocumentApprover.Core.ReadModel;
using TELTATRO.DocumentApprover.Infrastructure.HostedServices;
using TELTATRO.Common.Logging;
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.CQRS.Core.EventStore;
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.DocumentApprover.Infrastructure.StartupExtensions
{
    public static class ServicesSetup
    {
        /// <summary>
        /// The dependencies are passed as ready instances, so the hosted service keeps these same
        /// objects for its whole lifetime; the default of 1440 minutes runs one pass a day.
        /// </summary>
        public static void AddOldApprovalReqeustsArchiverHostedService(this IServiceCollection services
                                                                        , string tenantCode
                                                                        , IEntityRepository<DocumentStatus, Guid> documentStatusRepo
                                                                        , IEventLogger eventLogger
                                                                        , IMessageDispatcher messageDispatcher
                                                                        , IEventStore eventStore
                                                                        , Func<Task<int>> getDaysCountWhenApprovalRequestConsideredAsOld
                                                                        , int delayBetweenExecutionsInMinutes = 1440)
        {
            // The factory ignores the service provider, so none of the archiver's dependencies
            // come from the container.
            services.AddHostedService(q => new OldApprovalReqeustsArchiver(tenantCode, documentStatusRepo, eventLogger, messageDispatcher, eventStore, getDaysCountWhenApprovalRequestConsideredAsOld, delayBetweenExecutionsInMinutes));
        }
    }
}
