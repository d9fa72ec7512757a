/*
 * Renders a fixed document approval form by placing a CustomizableDocumentApprovalForm closed over
 * BasicDocumentApprovalFormModel and passing this component's parameters on to it unchanged,
 * except that the tenant code is trimmed. It draws no markup of its own, so all behavior comes
 * from the wrapped component.
 */
using TELTATRO.DocumentApprover.UI.Components.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Html;

namespace TELTATRO.DocumentApprover.UI.Components;

public class BasicDocumentApprovalForm : ComponentBase
{
	/// <summary>
	/// EditorRequired only makes the Razor compiler warn when a caller omits it, and the null!
	/// default means the value is null until the parent sets it.
	/// </summary>
	[Parameter, EditorRequired]
	public string TenantCode { get; set; } = null!;
	
	[Parameter, EditorRequired]
	public string VerificationCodeEmailSubject { get; set; } = null!;
	
	[Parameter, EditorRequired]
	public string DocumentApprovedEmailConfirmationSubject { get; set; } = null!;
	
	[Parameter, EditorRequired]
	public string DocumentApprovedEmailConfirmationContent { get; set; } = null!;
	
	[Parameter, EditorRequired] 
	public string ApprovalRequestPageURL { get; set; } = null!;
	
	[Parameter]
	public EventCallback IncorrectRequestApprovalLink { get; set; }

	[Parameter]
	public HtmlString? ToAcceptThisDocumentBlurb { get; set; }
	
	[Parameter]
	public HtmlString? WhatToDoWithVerificationCodeEmailBlurb { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// The sequence numbers 0 through 8 stay literal constants so the renderer can match
		// parameters between renders, and each name string must match a parameter property on the
		// child.
		builder.OpenComponent<CustomizableDocumentApprovalForm<BasicDocumentApprovalFormModel>>(0);
		// Surrounding spaces are dropped, so " ABC " arrives as "ABC", while a null code stays
		// null.
		builder.AddComponentParameter(1, "TenantCode", TenantCode?.Trim());
		builder.AddComponentParameter(2, "ApprovalRequestPageURL", ApprovalRequestPageURL);
		builder.AddComponentParameter(3, "DocumentApprovedEmailConfirmationContent", DocumentApprovedEmailConfirmationContent);
		builder.AddComponentParameter(4, "DocumentApprovedEmailConfirmationSubject", DocumentApprovedEmailConfirmationSubject);
		builder.AddComponentParameter(5, "IncorrectRequestApprovalLink", EventCallback.Factory.Create(this, IncorrectRequestApprovalLink));
		builder.AddComponentParameter(6, "ToAcceptThisDocumentBlurb", ToAcceptThisDocumentBlurb);
		builder.AddComponentParameter(7, "VerificationCodeEmailSubject", VerificationCodeEmailSubject);
		builder.AddComponentParameter(8, "WhatToDoWithVerificationCodeEmailBlurb", WhatToDoWithVerificationCodeEmailBlurb);
		builder.CloseComponent();
	}
}
