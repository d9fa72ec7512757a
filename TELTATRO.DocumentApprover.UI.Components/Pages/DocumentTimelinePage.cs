/*
 * Renders a routable page at /document-approver/timeline that sets the browser title to "Approval
 * Timeline" and, given an aggregateID query value, shows the approval events timeline for that
 * document. The query value binds to AggregateID. The tenant code comes from the injected
 * configuration options, so the tenant is never taken from the URL.
 */
using TELTATRO.DocumentApprover.UI.Components.Configuration;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;

namespace TELTATRO.DocumentApprover.UI.Components.Pages;

[Route("/document-approver/timeline")]
public class DocumentTimelinePage : ComponentBase
{
	[Inject]
	private IOptions<DocumentApproverBlickConfiguration> BlickOptions { get; set; }

	[Parameter]
	[SupplyParameterFromQuery]
	public Guid AggregateID { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<PageTitle>(0);
		builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(2, "Approval Timeline")));
		builder.CloseComponent();
		// A missing aggregateID leaves the Guid at its default Guid.Empty, so a usage hint is
		// shown instead of a timeline.
		if (AggregateID == Guid.Empty)
		{
			builder.AddMarkupContent(3, "<div class=\"alert alert-info\">\n        Provide a document via <code>?aggregateID=&lt;guid&gt;</code> to view its approval timeline.\n    </div>");
		}
		else
		{
			builder.OpenComponent<DocumentApproverEventsTimeline>(4);
			builder.AddComponentParameter(5, "DocumentReferenceAggregateID", AggregateID);
			// Every timeline shown here uses the single tenant code from the configured options.
			builder.AddComponentParameter(6, "TenantCode", BlickOptions.Value.TenantCode);
			builder.CloseComponent();
		}
	}
}
