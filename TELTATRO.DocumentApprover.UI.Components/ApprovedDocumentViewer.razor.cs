/*
 * Shows an approved document with its approver above it by rendering _ApprovedBy and
 * DocumentViewer for the same document ID and trimmed tenant code. Errors from either child are
 * passed on unchanged to OnError, and the viewport size defaults to 400px high and full width.
 */
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.DocumentApprover.Core.Domain.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Threading.Tasks;

namespace TELTATRO.DocumentApprover.UI.Components;

public class ApprovedDocumentViewer : ComponentBase
{
	[Inject]
	private IEventStore EventStore { get; set; }

	[Parameter]
	[EditorRequired]
	public string TenantCode { get; set; }

	[Parameter]
	public Guid DocumentReferenceAggregateID { get; set; }

	[Parameter]
	public string DocumentViewportHeight { get; set; } = "400px";

	[Parameter]
	public string DocumentViewportWidth { get; set; } = "100%";

	[Parameter]
	public EventCallback<Exception> OnError { get; set; }

	private bool _isLoading = true;

	/// <summary>
	/// Shown as a red alert above the approver whenever it holds non-whitespace text.
	/// </summary>
	private string? _errorMessage;

	private DocumentReference _documentReference;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		if (!string.IsNullOrWhiteSpace(_errorMessage))
		{
			builder.OpenElement(1, "div");
			builder.AddAttribute(2, "class", "alert alert-danger");
			builder.AddContent(3, _errorMessage);
			builder.CloseElement();
		}

		builder.OpenElement(4, "div");
		builder.AddAttribute(5, "class", "mb-3");
		builder.OpenComponent<Internal._ApprovedBy>(6);
		builder.AddComponentParameter(7, "OnError", EventCallback.Factory.Create<Exception>(this, HandleApprovedByError));
		// Both children get the tenant code trimmed the same way, and a null tenant code stays
		// null.
		builder.AddComponentParameter(8, "TenantCode", TenantCode?.Trim());
		builder.AddComponentParameter(9, "DocumentReferenceID", DocumentReferenceAggregateID);
		builder.CloseComponent();
		builder.CloseElement();
		builder.AddMarkupContent(10, "\r\n\r\n    ");

		builder.OpenComponent<DocumentViewer>(11);
		builder.AddComponentParameter(12, "DocumentReferenceID", DocumentReferenceAggregateID);
		builder.AddComponentParameter(13, "TenantCode", TenantCode?.Trim());
		builder.AddComponentParameter(14, "OnError", EventCallback.Factory.Create<Exception>(this, HandleDocumentViewerError));
		builder.AddComponentParameter(15, "DocumentViewportHeight", DocumentViewportHeight);
		builder.AddComponentParameter(16, "DocumentViewportWidth", DocumentViewportWidth);
		builder.CloseComponent();
		builder.CloseElement();
	}

	/// <summary>
	/// The viewer itself shows nothing for this error; only the parent's OnError handler sees it.
	/// </summary>
	private async Task HandleDocumentViewerError(Exception ex)
	{
		await OnError.InvokeAsync(ex);
	}

	private async Task HandleApprovedByError(Exception ex)
	{
		await OnError.InvokeAsync(ex);
	}
}
