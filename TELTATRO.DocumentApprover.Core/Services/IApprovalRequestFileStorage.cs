/*
 * Stores file bytes under an approval reference ID and returns the file's URI.
 */
namespace TELTATRO.DocumentApprover.Core.Services;

public interface IApprovalRequestFileStorage
{
    Task<Uri> StoreFile(Guid documentApprovalReferenceID, string? fileName, byte[] fileBytes, CancellationToken cancellationToken = default);
}
