/*
 * Looks up a document reference by tenant and ID; the nullable result allows no match, and
 * cancellation is optional.
 */
using System.Threading.Tasks;
using TELTATRO.DocumentApprover.Core.Domain.Model;


namespace TELTATRO.DocumentApprover.Core.Repositories;

public interface IDocumentReferenceRepository
{
    Task<DocumentReference?> GetDocument(string tenantCode, Guid documentReferenceID, CancellationToken cancellationToken = default);
}
