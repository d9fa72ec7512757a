/*
 * Routable page at /document-approver/approve that sets the page title and renders
 * BasicDocumentApprovalForm. The tenant code, the approval page URL and the three e-mail texts are
 * all read from DocumentApproverBlickConfiguration.
 */
using TELTATRO.DocumentApprover.UI.Components.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.DocumentApprover.UI.Components.Pages;

[Route("/document-approver/approve")]
public class CustomerApprovalPage : ComponentBase
{
	[Inject]
	private IOptions<DocumentApproverBlickConfiguration> BlickOptions { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<PageTitle>(0);
		builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(2, "Document Approval")));
		builder.CloseComponent();
		builder.AddMarkupContent(3, "\n\n");

		builder.OpenComponent<BasicDocumentApprovalForm>(4);
		// The options are read on each render, so the form always gets the values held in the
		// current options instance.
		builder.AddComponentParameter(5, "TenantCode", BlickOptions.Value.TenantCode);
		builder.AddComponentParameter(6, "ApprovalRequestPageURL", BlickOptions.Value.ApprovalRequestPageURL);
		builder.AddComponentParameter(7, "VerificationCodeEmailSubject", BlickOptions.Value.VerificationCodeEmailSubject);
		builder.AddComponentParameter(8, "DocumentApprovedEmailConfirmationSubject", BlickOptions.Value.DocumentApprovedEmailConfirmationSubject);
		builder.AddComponentParameter(9, "DocumentApprovedEmailConfirmationContent", BlickOptions.Value.DocumentApprovedEmailConfirmationContent);
		builder.CloseComponent();
	}
}
