/*
 * Renders a routable page at /document-approver/timeline that sets the browser title to "Approval
 * Timeline" and, given an aggregateID query value, shows the approval events timeline for that
 * document. The query value binds to AggregateID. The tenant code comes from the injected
 * configuration options, so the tenant is never taken from the URL.
 */
using TELTATRO.DocumentApprover.UI.Components.Configuration;
using Microsoft.AspNetCore.Components;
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

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<PageTitle>(0);
		__builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
			__builder2.AddContent(2, "Approval Timeline");
		}));
		__builder.CloseComponent();
		// A missing aggregateID leaves the Guid at its default Guid.Empty, so a usage hint is
		// shown instead of a timeline.
		if (AggregateID == Guid.Empty)
		{
			__builder.AddMarkupContent(3, "<div class=\"alert alert-info\">\n        Provide a document via <code>?aggregateID=&lt;guid&gt;</code> to view its approval timeline.\n    </div>");
		}
		else
		{
			__builder.OpenComponent<DocumentApproverEventsTimeline>(4);
			__builder.AddComponentParameter(5, "DocumentReferenceAggregateID", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Guid>(AggregateID));
			// Every timeline shown here uses the single tenant code from the configured options.
			__builder.AddComponentParameter(6, "TenantCode", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(BlickOptions.Value.TenantCode));
			__builder.CloseComponent();
		}
	}
}
