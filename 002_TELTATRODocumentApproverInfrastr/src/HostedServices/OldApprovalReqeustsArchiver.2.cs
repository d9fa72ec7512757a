/*
 * Runs a loop for one tenant that finds unarchived document statuses whose latest event is older
 * than a configured number of days. For each one whose aggregate stream exists, it sends an
 * ArchiveApprovalRequest command. Each pass reads the day count again, queries the repository and
 * sends the commands one by one. Errors are logged without stopping the loop, and each pass ends
 * with a sleep for the configured interval until the host asks the service to stop.
 */
using TELTATRO.Data.Core.Repositories;
using TELTATRO.DocumentApprover.Core.ReadModel;
using Microsoft.Extensions.Hosting;
using TELTATRO.Common.Logging;
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.DocumentApprover.Core.Domain.Model;
using TELTATRO.DocumentApprover.Core.Domain.Commands;

namespace TELTATRO.DocumentApprover.Infrastructure.HostedServices
{
    internal sealed class OldApprovalReqeustsArchiver : BackgroundService
    {
        private readonly IEventLogger _logger;
        private readonly TimeSpan _delayBetweenExecutions;
        private readonly IEntityRepository<DocumentStatus, Guid> _repository;
        private readonly IMessageDispatcher _messageDispatcher;
        private readonly string _tenantCode;
        private readonly Func<Task<int>> _getDaysCountWhenApprovalRequestConsideredAsOld;
        private readonly IEventStore _eventStore;
        /// <summary>
        /// Counts passes since start, for log lines only; only the single loop changes it.
        /// </summary>
        private int _executionCount = 0;
        public OldApprovalReqeustsArchiver(string tenantCode
                                            , IEntityRepository<DocumentStatus, Guid> repository
                                            , IEventLogger logger
                                            , IMessageDispatcher messageDispatcher
                                            , IEventStore eventStore
                                            , Func<Task<int>> getDaysCountWhenApprovalRequestConsideredAsOld
                                            , int delayBetweenExecutionsInMinutes)
        {
            this._tenantCode = tenantCode;
            this._logger = logger;
            _repository = repository;
            this._messageDispatcher = messageDispatcher;
            this._eventStore = eventStore;
            // The minutes are converted once; 1440 gives a 24-hour sleep between passes.
            _delayBetweenExecutions = TimeSpan.FromMinutes(delayBetweenExecutionsInMinutes);
            this._getDaysCountWhenApprovalRequestConsideredAsOld = getDaysCountWhenApprovalRequestConsideredAsOld;
        }

        /// <summary>
        /// The first pass starts at once, not after one delay.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.AddToSystemLog($"{nameof(OldApprovalReqeustsArchiver)} running. Delay between execution in minutes: {this._delayBetweenExecutions.TotalMinutes}", LogMetaData.None);
            await DoWork(stoppingToken);
        }

        private async Task DoWork(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                _executionCount++;
                _logger.AddToSystemLog($"{nameof(OldApprovalReqeustsArchiver)} is working. Execution number: {_executionCount}", LogMetaData.None);

                // Any failure in a pass, from the day-count lookup to a single command, is logged
                // and ends that pass; the remaining documents wait for the next pass.
                try
                {
                    IEnumerable<DocumentStatus>? documentsToArchive = await GetOldDocuments();

                    // If GetBy returns null, the foreach throws, and the catch below logs that as
                    // an error of this pass.
                    foreach (DocumentStatus item in documentsToArchive!)
                    {
                        // The token is checked per item, so a stop request skips the remaining
                        // documents without cutting off a command already being sent.
                        if (!stoppingToken.IsCancellationRequested)
                        {
                            await ArchiveDocument(item, stoppingToken);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.AddToErrorLog(ex, LogMetaData.None);
                }

                if (!stoppingToken.IsCancellationRequested)
                {
                    _logger.AddToSystemLog($"{nameof(OldApprovalReqeustsArchiver)} sleep for {_delayBetweenExecutions.TotalMinutes} minutes", LogMetaData.None);
                    // Cancellation during the delay throws out of Task.Delay, outside the try
                    // block, which ends ExecuteAsync.
                    await Task.Delay(_delayBetweenExecutions, stoppingToken);
                }
            }
        }

        private async Task ArchiveDocument(DocumentStatus documentStatus, CancellationToken stoppingToken)
        {
            // Statuses without a DocumentReference stream for this tenant are skipped, so they
            // send no command and are selected again on every pass.
            if (await this._eventStore.AggregateStreamExists<DocumentReference>(documentStatus._id, this._tenantCode, stoppingToken))
            {
                // Each command gets a new ID and uses the status ID as its aggregate ID;
                // allowOutOfOrderCommand is passed as true.
                await this._messageDispatcher.SendCommand(new ArchiveApprovalRequest
                {
                    ID = Guid.NewGuid(),
                    AggregateID = documentStatus._id,
                    CreatedBy = nameof(OldApprovalReqeustsArchiver)
                }, this._tenantCode, stoppingToken, allowOutOfOrderCommand: true);

                this._logger.AddToSystemLog($"{nameof(OldApprovalReqeustsArchiver)} archived document {documentStatus._id}", LogMetaData.None);
            }
        }

        private async Task<IEnumerable<DocumentStatus>?> GetOldDocuments()
        {
            int daysCountWhenApprovalRequestConsideredAsOld = await this._getDaysCountWhenApprovalRequestConsideredAsOld();
            // A start date 100 years back leaves the range effectively open at the older end.
            DateTime startDate = DateTime.UtcNow.AddYears(-100);
            // Example: with 30 days, the end is the current UTC time minus 30 days, so a status
            // whose latest event is 29 days old is not selected. Zero ends the range at now, and a
            // negative count moves the end into the future.
            DateTime endDate = DateTime.UtcNow.AddDays(-daysCountWhenApprovalRequestConsideredAsOld);

            // Only rows with IsArchived false are requested; the dates go with the
            // LatestEventDateTime property name, and the conditions are joined with "AND".
            return await this._repository.GetBy(new Tuple<string, object>("IsArchived", false)
                                                        , startDate, endDate, nameof(DocumentStatus.LatestEventDateTime), "AND");
        }
    }
}
