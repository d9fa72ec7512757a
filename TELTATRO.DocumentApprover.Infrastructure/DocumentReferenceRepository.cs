/*
 * Loads a DocumentReference for a tenant by replaying its stored events through AggregateFactory,
 * using the injected event store and service provider. The tenant code is trimmed before the
 * lookup.
 */
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.DocumentApprover.Core.Domain.Model;
using TELTATRO.DocumentApprover.Core.Repositories;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TELTATRO.DocumentApprover.Infrastructure
{
    internal sealed class DocumentReferenceRepository : IDocumentReferenceRepository
    {
        private readonly IEventStore _eventStore;
        private readonly IServiceProvider _serviceProvider;

        public DocumentReferenceRepository(IEventStore eventStore, IServiceProvider serviceProvider)
        {
            _eventStore = eventStore;
            _serviceProvider = serviceProvider;
        }

        public async Task<DocumentReference> GetDocument(string tenantCode, Guid documentReferenceID, CancellationToken cancellationToken)
        {
            // The null-conditional keeps a null tenant code as null instead of throwing, and
            // trimming stops padded input like " ABC " from missing the stream stored under "ABC".
            var trimmedTenantCode = tenantCode?.Trim();
            return await AggregateFactory.GetHydratedAggregate<DocumentReference>(documentReferenceID, trimmedTenantCode, _eventStore, _serviceProvider, cancellationToken);
        }
    }
}
