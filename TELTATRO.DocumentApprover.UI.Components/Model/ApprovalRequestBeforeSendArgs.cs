/*
 * Mutable argument object holding a single Cancel flag that a handler can set.
 */
namespace TELTATRO.DocumentApprover.UI.Components.Model;

public sealed class ApprovalRequestBeforeSendArgs
{
	public bool Cancel { get; set; }
}
