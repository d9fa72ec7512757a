/*
 * Declares an asynchronous read of the file at a URI into a byte array.
 */
namespace TELTATRO.DocumentApprover.Core.Services;

public interface IApprovalRequestFileReader
{
    Task<byte[]> ReadFile(Uri fileUri, CancellationToken cancellationToken = default);
}
