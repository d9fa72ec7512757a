/*
 * Wraps the generic DomainEventsTimeline for DocumentReference aggregates, passing it the injected
 * event store and limiting it to seven approval-related event types. RefreshEvents delegates to
 * the child instance captured at render.
 */
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.DocumentApprover.Core.Domain.Events;
using TELTATRO.DocumentApprover.Core.Domain.Model;
using TELTATRO.EventSourcing.UI.Components.EventViews;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TELTATRO.DocumentApprover.UI.Components;

public class DocumentApproverEventsTimeline : ComponentBase
{
	private DomainEventsTimeline<DocumentReference> _domainEventsTimeline;

	[Inject]
	private IEventStore EventStore { get; set; }

	/// <summary>
	/// Passed as OnlyTheseEventTypes, so events of any other type are left out of the timeline.
	/// </summary>
	private readonly Type[] _interestedDocumentApproverEventTypes = new Type[]
	{
		typeof(ApprovalConfirmationEmailSent),
		typeof(DocumentApproved),
		typeof(DocumentApprovedByReference),
		typeof(DocumentApprovedOnBehalf),
		typeof(DocumentViewed),
		typeof(ApprovalRequestArchived),
		typeof(ApprovalRequestForwarded)
	};

	[EditorRequired]
	[Parameter]
	public Guid DocumentReferenceAggregateID { get; set; }

	[EditorRequired]
	[Parameter]
	public string TenantCode { get; set; }

	[Parameter]
	public bool CanDeleteEvents { get; set; }

	[Parameter]
	public bool IsDebugMode { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<DomainEventsTimeline<DocumentReference>>(0);
		builder.AddComponentParameter(1, "IsDebugMode", IsDebugMode);
		// A tenant code with surrounding whitespace is trimmed, and a null one stays null.
		builder.AddComponentParameter(2, "TenantCode", TenantCode?.Trim());
		builder.AddComponentParameter(3, "AggregateID", DocumentReferenceAggregateID);
		builder.AddComponentParameter(4, "CanDeleteEvents", CanDeleteEvents);
		builder.AddComponentParameter(5, "OnlyTheseEventTypes", _interestedDocumentApproverEventTypes);
		builder.AddComponentParameter(6, "EventStore", EventStore);
		builder.AddComponentReferenceCapture(7, value => _domainEventsTimeline = (DomainEventsTimeline<DocumentReference>)value);
		builder.CloseComponent();
	}

	/// <summary>
	/// Depends on the reference captured at render, so it has to be called after the first render
	/// or it throws.
	/// </summary>
	public async Task RefreshEvents(CancellationToken cancellationToken = default)
	{
		await _domainEventsTimeline.RefreshEvents(cancellationToken);
	}
}
