/*
 * Shows the approval-events timeline for the document configured as the default, using the tenant
 * code from the same options. When the configured ID is Guid.Empty, an information message is
 * shown instead.
 */
using TELTATRO.DocumentApprover.UI.Components.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;

namespace TELTATRO.DocumentApprover.UI.Components;

public class DocumentApprovalTimelineWidget : ComponentBase
{
	[Inject]
	private IOptions<DocumentApproverBlickConfiguration> BlickOptions { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// Guid.Empty means no default document is set, so no timeline is built.
		if (BlickOptions.Value.DefaultDocumentReferenceAggregateID == Guid.Empty)
		{
			builder.AddMarkupContent(0, "<div class=\"alert alert-info\">No default document is configured for the approval-timeline widget.</div>");
			return;
		}

		builder.OpenComponent<DocumentApproverEventsTimeline>(1);
		builder.AddComponentParameter(2, "DocumentReferenceAggregateID", BlickOptions.Value.DefaultDocumentReferenceAggregateID);
		builder.AddComponentParameter(3, "TenantCode", BlickOptions.Value.TenantCode);
		builder.CloseComponent();
	}
}
