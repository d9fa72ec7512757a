using System;
using System.Linq;
using System.Threading.Tasks;
using TELTATRO.CQRS.Core.ReadModel;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.Data.Core.Repositories;
using TELTATRO.DocumentApprover.Core.Domain.Events;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.DocumentApprover.Core.Domain.Model;
using TELTATRO.Common.OtherExtensions;

namespace TELTATRO.DocumentApprover.Core.ReadModel.WriteHandlers
{
    public class DocumentStatusWriteHandler :
        ISubscribeToAsync<ApprovalConfirmationEmailSent>,
        ISubscribeToAsync<DocumentApproved>,
        ISubscribeToAsync<DocumentApprovedByReference>,
        ISubscribeToAsync<DocumentViewed>,
        ISubscribeToAsync<ApprovalRequestArchived>,
        ISubscribeToAsync<ApprovalRequestForwarded>
    {
        readonly IEntityRepository<DocumentStatus, Guid> _repository;
        readonly IEventStore _eventStore;
        readonly IServiceProvider _serviceProvider;

        public DocumentStatusWriteHandler(IEntityRepository<DocumentStatus, Guid> repository,
            IEventStore eventStore, IServiceProvider serviceProvider)
        {
            _repository = repository;
            _eventStore = eventStore;
            _serviceProvider = serviceProvider;
        }

        async Task Rebuild(Guid id, string tenantCode)
        {
            tenantCode = tenantCode?.Trim();

            var (aggregate, lastEvent) = await AggregateFactory.GetHydratedAggregateWithLastEvent<DocumentReference>(id, tenantCode, _eventStore, _serviceProvider);

            if (aggregate.AggregateID == Guid.Empty)
                throw new Exception($"No active document reference found for id '{id}'.  You must use SendApprovalRequest command first.");

            var status = new DocumentStatus
            {
                _id = id,
                DateCreated = aggregate.DateCreated,
                CreatedBy = aggregate.CreatedBy,
                ContactIDsCSV = aggregate.Customers.Select(q => q.CustomerID).Where(q => q != null).ToCsv(),
                ContactFriendlyIDsCSV = aggregate.Customers.Select(q => q.CustomerFriendlyID).Where(q => q != null).ToCsv(),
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

            await _repository.Upsert(status);
        }

        public async Task Apply(ApprovalConfirmationEmailSent e, string tenantCode)
        {
            await Rebuild(e.AggregateID, tenantCode);
        }

        public async Task Apply(DocumentApproved e, string tenantCode)
        {
            await Rebuild(e.AggregateID, tenantCode);
        }

        public async Task Apply(DocumentApprovedByReference e, string tenantCode)
        {
            await Rebuild(e.AggregateID, tenantCode);
        }

        public async Task Apply(DocumentViewed e, string tenantCode)
        {
            await Rebuild(e.AggregateID, tenantCode);
        }

        public async Task Apply(ApprovalRequestArchived e, string tenantCode)
        {
            await Rebuild(e.AggregateID, tenantCode);
        }

        public async Task Apply(ApprovalRequestForwarded e, string tenantCode)
        {
            await Rebuild(e.AggregateID, tenantCode);
        }
    }

}
