/*
 * Keeps the DocumentStatus read model in step with the event stream. Every subscribed event
 * triggers a full rebuild of that document's row rather than an incremental update. The rebuild
 * hydrates the DocumentReference aggregate and its last event from the event store for the tenant,
 * then fails if the aggregate was never created. Otherwise it maps the aggregate into a new record
 * and upserts it, so the row reflects the stream as read at rebuild time, not just the single
 * event received.
 */
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.ReadModel;
using TELTATRO.Data.Core.Repositories;
using TELTATRO.Common.OtherExtensions;
using TELTATRO.DocumentApprover.Core.Domain.Events;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.DocumentApprover.Core.Domain.Model;
using System.Threading.Tasks;

namespace TELTATRO.DocumentApprover.Core.ReadModel.WriteHandlers;

public class DocumentStatusWriteHandler :
    ISubscribeToAsync<ApprovalConfirmationEmailSent>,
    ISubscribeToAsync<DocumentApproved>,
    ISubscribeToAsync<DocumentApprovedByReference>,
    ISubscribeToAsync<DocumentApprovedOnBehalf>,
    ISubscribeToAsync<DocumentViewed>,
    ISubscribeToAsync<ApprovalRequestArchived>,
    ISubscribeToAsync<ApprovalRequestForwarded>

{
    private readonly IEntityRepository<DocumentStatus, Guid> _repository;
    private readonly IEventStore _eventStore;
    /// <summary>
    /// Only used to pass to the aggregate factory during hydration.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public DocumentStatusWriteHandler(
        IEntityRepository<DocumentStatus, Guid> repository,
        IEventStore eventStore,
        IServiceProvider serviceProvider)
    {
        _repository = repository;
        _eventStore = eventStore;
        _serviceProvider = serviceProvider;
    }

    async Task Rebuild(Guid id, string? tenantCode)
    {
        tenantCode = tenantCode?.Trim();

        var (aggregate, lastEvent) = await AggregateFactory.GetHydratedAggregateWithLastEvent<DocumentReference>(
            id: id,
            tenantCode: tenantCode,
            eventStore: _eventStore,
            serviceProvider: _serviceProvider);

        // A default AggregateID is treated as the document never having been created, and the
        // throw aborts the rebuild so that no row is written.
        if (aggregate.AggregateID == default)
        {
            throw new Exception($"No active document reference found for id '{id}'.  You must use {nameof(Core.Domain.Commands.SendApprovalRequest)} command first.");
        }

        var readModel = new DocumentStatus
        {
            _id = id,
            DateCreated = aggregate.DateCreated,
            CreatedBy = aggregate.CreatedBy,
            ContactIDsCSV = aggregate.Customers.Select(q => q.CustomerID).Where(q=>q is not null).ToCsv(),
            ContactFriendlyIDsCSV = aggregate.Customers.Select(q => q.CustomerFriendlyID).Where(q => q is not null).ToCsv(),
            ExternalSystemRecordID = aggregate.ExternalSystemRecordID,
            ExternalSystemRecordFriendlyID = aggregate.ExternalSystemRecordFriendlyID,
            IsApproved = aggregate.IsApproved,
            ApproverNamesCSV = aggregate.ApprovedBy.Select(q => q.Name).ToCsv(),
            ApproverEmailsCSV = aggregate.ApprovedBy.Select(q => q.Email).ToCsv(),
            LatestEventDateTime = lastEvent?.Created ?? DateTime.MinValue,
            LatestEventName = lastEvent == null ? "NO EVENTS" : lastEvent.GetType().Name,
            IsArchived = aggregate.IsArchived,
            AdditionalInfoJSON = aggregate.AdditionalInfo.ToJson()
        };

        // The whole row is written under _id, so values from earlier rebuilds are replaced rather
        // than merged.
        await _repository.Upsert(readModel);
    }

    /// <summary>
    /// Each handler uses only the event's AggregateID and ignores its other contents.
    /// </summary>
    public async Task Apply(ApprovalConfirmationEmailSent e, string? tenantCode) => await Rebuild(e.AggregateID, tenantCode);
    public async Task Apply(DocumentApproved e, string? tenantCode) => await Rebuild(e.AggregateID, tenantCode);
    public async Task Apply(DocumentApprovedByReference e, string? tenantCode) => await Rebuild(e.AggregateID, tenantCode);
    public async Task Apply(DocumentApprovedOnBehalf e, string? tenantCode) => await Rebuild(e.AggregateID, tenantCode);
    public async Task Apply(DocumentViewed e, string? tenantCode) => await Rebuild(e.AggregateID, tenantCode);
    public async Task Apply(ApprovalRequestArchived e, string? tenantCode) => await Rebuild(e.AggregateID, tenantCode);
    public async Task Apply(ApprovalRequestForwarded e, string? tenantCode) => await Rebuild(e.AggregateID, tenantCode);
}
