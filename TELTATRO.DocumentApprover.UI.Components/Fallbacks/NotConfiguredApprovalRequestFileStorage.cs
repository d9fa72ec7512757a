/*
 * Fallback IApprovalRequestFileStorage whose StoreFile always throws NotSupportedException with a
 * fixed explanation, so any attempt to store an approval-request file fails at once instead of
 * silently doing nothing.
 */
using TELTATRO.DocumentApprover.Core.Services;

namespace TELTATRO.DocumentApprover.UI.Components.Fallbacks;

internal sealed class NotConfiguredApprovalRequestFileStorage : IApprovalRequestFileStorage
{
	private const string Reason =
		"No approval-request file storage is configured in this shell — document storage is disabled. " +
		"A production shell registers a real IApprovalRequestFileStorage.";

	public Task<Uri> StoreFile(Guid documentApprovalReferenceID, string fileName, byte[] fileBytes, CancellationToken cancellationToken = default)
	{
		throw new NotSupportedException(Reason);
	}
}
