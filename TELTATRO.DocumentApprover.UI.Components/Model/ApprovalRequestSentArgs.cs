/*
 * Immutable argument carrying the aggregate ID of the document reference an approval request
 * concerns.
 */
namespace TELTATRO.DocumentApprover.UI.Components.Model;

public sealed class ApprovalRequestSentArgs
{
	public Guid DocumentReferenceAggregateID { get; }

	public ApprovalRequestSentArgs(Guid documentReferenceAggregateID)
	{
		DocumentReferenceAggregateID = documentReferenceAggregateID;
	}
}
