/*
 * Loads a DocumentReference aggregate for one tenant by replaying its stored events through
 * AggregateFactory with the injected event store.
 */
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.DocumentApprover.Core.Domain.Model;
using TELTATRO.DocumentApprover.Core.Repositories;
namespace TELTATRO.DocumentApprover.Infrastructure
{
    internal sealed class DocumentReferenceRepository : IDocumentReferenceRepository
    {
        private readonly IEventStore _eventStore;

        public DocumentReferenceRepository(IEventStore eventStore)
        {
            _eventStore = eventStore;
        }

        public async Task<DocumentReference?> GetDocument(string tenantCode, Guid documentReferenceID, CancellationToken cancellationToken)
        {
            // The tenant code is trimmed before lookup, so a code with surrounding spaces is read
            // as its trimmed form; a null code stays null and is passed on as is.
            return await AggregateFactory.GetHydratedAggregate<DocumentReference>(documentReferenceID, tenantCode?.Trim(), _eventStore, cancellationToken);
        }
    }
}
