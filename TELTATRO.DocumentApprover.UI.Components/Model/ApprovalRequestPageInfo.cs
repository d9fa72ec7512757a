/*
 * Immutable holder for the secret page link that RequestApprover passes to the caller's email
 * content function.
 */
namespace TELTATRO.DocumentApprover.UI.Components.Model;

public sealed class ApprovalRequestPageInfo
{
	public string ApprovalRequestPageUniqueURL { get; }

	public ApprovalRequestPageInfo(string approvalRequestPageURL)
	{
		ApprovalRequestPageUniqueURL = approvalRequestPageURL;
	}
}
