/*
 * Shows who approved a document reference. It first renders a spinner, loads the document through
 * the repository once after the first render, then re-renders. The result is either the approvers
 * as "Name (Email)" entries joined by ToCsv or a not-yet-approved message. Load errors go to
 * OnError, and loading still ends.
 */
using TELTATRO.DocumentApprover.Core.Domain.Model.DocumentReferenceParts;
using TELTATRO.DocumentApprover.Core.Repositories;
using TELTATRO.CQRS.Core.EventStore;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TELTATRO.Common.OtherExtensions;
using Syncfusion.Blazor.Spinner;

namespace TELTATRO.DocumentApprover.UI.Components.Internal;

public class _ApprovedBy : ComponentBase
{
	/// <summary>
	/// Stays null until a load succeeds. A failed load leaves it null, which renders the
	/// not-approved message.
	/// </summary>
	private IReadOnlyList<Approver>? _approvedBy;
	private bool _isLoading = true;

	/// <summary>
	/// Read only when the list has entries. Each approver becomes "Name (Email)" before ToCsv joins
	/// them.
	/// </summary>
	private string ApprovedByText => _approvedBy.Select(q => $"{q.Name} ({q.Email})").ToCsv();

	[EditorRequired]
	[Parameter] public Guid DocumentReferenceID { get; set; }

	[EditorRequired]
	[Parameter] public string? TenantCode { get; set; }

	[Parameter] public EventCallback<Exception> OnError { get; set; }

	[Inject]
	private IDocumentReferenceRepository DocumentReferenceRepository { get; set; } = null!;

	[Inject] private IEventStore EventStore { get; set; } = null!;

	/// <summary>
	/// Loading after the first render means the spinner always appears first, and later renders
	/// skip the load.
	/// </summary>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (firstRender)
		{
			try
			{
				var documentReference = await DocumentReferenceRepository.GetDocument(TenantCode, DocumentReferenceID);
				_approvedBy = documentReference.ApprovedBy;
			}
			catch (Exception ex)
			{
				// Errors are handed to the parent rather than rethrown. With no handler bound,
				// InvokeAsync does nothing.
				await OnError.InvokeAsync(ex);
			}
			finally
			{
				// Runs on both success and failure. StateHasChanged is needed because
				// OnAfterRenderAsync does not trigger a re-render by itself.
				_isLoading = false;
				StateHasChanged();
			}
		}
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "span");
		if (_isLoading)
		{
			builder.OpenElement(1, "span");
			builder.AddAttribute(2, "style", "position: relative; width: 15px; padding-left: 25px");
			builder.OpenComponent<SfSpinner>(3);
			builder.AddComponentParameter(4, "Size", "15");
			builder.AddComponentParameter(5, "Visible", true);
			builder.CloseComponent();
			builder.CloseElement();
		}
		else if (_approvedBy?.Any() == true)
		{
			builder.AddMarkupContent(6, "<span>Approved by</span> ");
			builder.OpenElement(7, "span");
			builder.AddContent(8, ApprovedByText);
			builder.CloseElement();
		}
		else
		{
			builder.AddMarkupContent(9, "<span>Has not been approved yet.</span>");
		}
		builder.CloseElement();
	}
}
