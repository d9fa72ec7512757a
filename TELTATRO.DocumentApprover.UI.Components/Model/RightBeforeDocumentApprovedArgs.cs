/*
 * Gives handlers the typed approval form model and an initially empty, mutable dictionary for
 * extra approval parameters. The model type must derive from BasicDocumentApprovalFormModel.
 */
namespace TELTATRO.DocumentApprover.UI.Components.Model;

public sealed class RightBeforeDocumentApprovedArgs<TDocumentApprovalFormModel> where TDocumentApprovalFormModel : BasicDocumentApprovalFormModel
{
	public TDocumentApprovalFormModel Model { get; }
	public IDictionary<string, object?> AdditionalDocumentApprovalParameters { get; }

	public RightBeforeDocumentApprovedArgs(TDocumentApprovalFormModel model)
	{
		Model = model;
		AdditionalDocumentApprovalParameters = new Dictionary<string, object?>();
	}
}
