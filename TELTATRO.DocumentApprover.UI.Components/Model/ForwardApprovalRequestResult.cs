/*
 * Result of a forward, holding the secret page link built for the new recipient.
 */
namespace TELTATRO.DocumentApprover.UI.Components.Model;

public sealed class ForwardApprovalRequestResult
{
	public required string ApprovalRequestURL { get; init; }
}
