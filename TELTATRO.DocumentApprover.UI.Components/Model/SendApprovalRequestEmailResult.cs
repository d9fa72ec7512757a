/*
 * Result of sending an approval request, holding the secret page link generated for the customer.
 */
namespace TELTATRO.DocumentApprover.UI.Components.Model;

public sealed class SendApprovalRequestEmailResult
{
	public required string ApprovalRequestURL { get; init; }
}
