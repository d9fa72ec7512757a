/*
 * Runs as a background loop that archives approval requests with no activity for a set number of
 * days. Each pass reads the day threshold and queries document statuses that are not archived and
 * whose latest event is older than that threshold. For each status whose event stream exists, it
 * sends an ArchiveApprovalRequest command. Exceptions in a pass are logged and the loop sleeps and
 * runs again. Cancellation stops work between documents and during the sleep.
 */
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.Data.Core.Repositories;
using TELTATRO.DocumentApprover.Core.ReadModel;
using TELTATRO.DocumentApprover.Core.Domain.Commands;
using TELTATRO.DocumentApprover.Core.Domain.Model;
using TELTATRO.Common.Logging;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TELTATRO.DocumentApprover.Infrastructure.HostedServices
{
    internal sealed class OldApprovalReqeustsArchiver : BackgroundService
    {
        /// <summary>
        /// Only used to number passes in the system log.
        /// </summary>
        private int _executionCount = 0;
        private readonly IErrorLogger _logger;
        private readonly TimeSpan _delayBetweenExecutions;
        private readonly IEntityRepository<DocumentStatus, Guid> _repository;
        private readonly IMessageDispatcher _messageDispatcher;
        private readonly string _tenantCode;
        private readonly Func<Task<int>> _getDaysCountWhenApprovalRequestConsideredAsOld;
        private readonly IEventStore _eventStore;

        public OldApprovalReqeustsArchiver(
            string tenantCode,
            IEntityRepository<DocumentStatus, Guid> repository,
            IErrorLogger logger,
            IMessageDispatcher messageDispatcher,
            IEventStore eventStore,
            Func<Task<int>> getDaysCountWhenApprovalRequestConsideredAsOld,
            int delayBetweenExecutionsInMinutes)
        {
            _tenantCode = tenantCode;
            _logger = logger;
            _repository = repository;
            _messageDispatcher = messageDispatcher;
            _eventStore = eventStore;
            // The delay is stored as a TimeSpan, so the default of 1440 minutes becomes a 24-hour
            // wait between passes.
            _delayBetweenExecutions = TimeSpan.FromMinutes(delayBetweenExecutionsInMinutes);
            _getDaysCountWhenApprovalRequestConsideredAsOld = getDaysCountWhenApprovalRequestConsideredAsOld;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var serviceName = nameof(OldApprovalReqeustsArchiver);
            _logger.AddToSystemLog($"{serviceName} running. Delay between execution in minutes: {_delayBetweenExecutions.TotalMinutes}");

            // ExecuteAsync awaits the whole loop, so the service keeps running until the stopping
            // token is cancelled.
            await DoWork(stoppingToken);
        }

        private async Task DoWork(CancellationToken stoppingToken)
        {
            var serviceName = nameof(OldApprovalReqeustsArchiver);

            while (!stoppingToken.IsCancellationRequested)
            {
                _executionCount++;

                _logger.AddToSystemLog($"{serviceName} is working. Execution number: {_executionCount}");

                try
                {
                    // The threshold callback runs on every pass, so a changed setting is used from
                    // the next pass without a restart.
                    var documents = await GetOldDocuments();

                    foreach (var document in documents)
                    {
                        // Cancellation is checked before each document, so stopping leaves the
                        // rest for a later run and does not cut off a command already being sent.
                        if (stoppingToken.IsCancellationRequested)
                        {
                            break;
                        }
                        else
                        {
                            await ArchiveDocument(document, stoppingToken);
                        }
                    }
                }
                catch (Exception ex)
                {

                    // One failure ends the current pass but not the loop. Documents archived
                    // earlier in the pass stay archived, and the rest are picked up again next
                    // pass because they are still not archived.
                    _logger.AddToErrorLog(ex);
                }

                // The delay sits outside the try block, so cancelling the token during the sleep
                // throws out of DoWork and ends the loop.
                if (!stoppingToken.IsCancellationRequested)
                {
                    _logger.AddToSystemLog($"{serviceName} sleep for {_delayBetweenExecutions.TotalMinutes} minutes");
                    await Task.Delay(_delayBetweenExecutions, stoppingToken);
                }
            }
        }

        private async Task ArchiveDocument(DocumentStatus documentStatus, CancellationToken stoppingToken)
        {
            var serviceName = nameof(OldApprovalReqeustsArchiver);
            // Statuses with no event stream are skipped without logging. They stay non-archived,
            // so every pass queries them again.
            var doesAggregateExist = await _eventStore.AggregateStreamExists<DocumentReference>(documentStatus._id, _tenantCode, stoppingToken);

            if (doesAggregateExist)
            {
                // Each dispatch gets a new command ID, and CreatedBy records the archiver's name
                // as the source of the command.
                await _messageDispatcher.SendCommand(new ArchiveApprovalRequest()
                {
                    ID = Guid.NewGuid(),
                    AggregateID = documentStatus._id,
                    CreatedBy = serviceName
                }, _tenantCode, stoppingToken);
                _logger.AddToSystemLog($"{serviceName} archived document {documentStatus._id}");
            }
        }

        private async Task<IEnumerable<DocumentStatus>> GetOldDocuments()
        {
            int daysCountWhenApprovalConsideredAsOld = await _getDaysCountWhenApprovalRequestConsideredAsOld();
            // A lower bound 100 years in the past makes the range open-ended in practice, covering
            // any status older than the threshold.
            var lowBoundDateTimeRange = DateTime.UtcNow.AddYears(-100);
            // With a threshold of 30, the upper bound is now minus 30 days, so only statuses whose
            // latest event is at least 30 days old match. A threshold of 0 matches everything up
            // to now.
            var upperBoundDateTimeRange = DateTime.UtcNow.AddDays(-daysCountWhenApprovalConsideredAsOld);

            //Not archived
            return await _repository.GetBy(new Tuple<string, object>(nameof(DocumentStatus.IsArchived), false), lowBoundDateTimeRange, upperBoundDateTimeRange, nameof(DocumentStatus.LatestEventDateTime));
        }
    }
}
