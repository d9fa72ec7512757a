using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.DocumentApprover.Core.Domain.Events;
using TELTATRO.DocumentApprover.Core.Domain.Model;
using TELTATRO.DocumentApprover.Infrastructure.Projections;
using TELTATRO.EventSourcing.UI.Components.EventViews;
using Microsoft.AspNetCore.Components;

namespace TELTATRO.DocumentApprover.UI.Components;

public partial class DocumentApproverEventsTimeline : ComponentBase
{
    /// <summary>
    /// The aggregate id of the update to display events for.
    /// </summary>
    [Parameter, EditorRequired]
    public Guid DocumentReferenceAggregateID { get; set; }
    
    /// <summary>
    /// The tennant code to display documents for
    /// </summary>
    [Parameter, EditorRequired]
    public string TenantCode { get; set; }
    
    /// <summary>
    /// Bound to the timeline, determines if the user sees a delete button on events in the UI
    /// </summary>
    [Parameter]
    public bool CanDeleteEvents { get; set; } = false;
    
    /// <summary>
    /// Bound to the timeline, determines if the user can see a button that dumps an event as json into the console.
    /// This is for debugging purposes only, it can be disabled.
    /// </summary>
    [Parameter]
    public bool IsDebugMode { get; set; } = false;

    private readonly Type[] _interestedDocumentApproverEventTypes =
    {
        typeof(ApprovalConfirmationEmailSent),
        typeof(DocumentApproved),
        typeof(DocumentViewed),
        typeof(ApprovalRequestArchived),
        typeof(ApprovalRequestForwarded)
    };
    
    private DomainEventsTimeline<DocumentReference> _domainEventsTimeline;

    [Inject]
    private IEventStore EventStore { get; set; } = default!;

    /// <summary>
    /// Call this method to tell the <see cref="DomainEventsTimeline{T}.RefreshEvents"/> display
    /// is refreshed
    /// </summary>
    /// <param name="cancellationToken"></param>
    public async Task RefreshEvents(CancellationToken cancellationToken = new ())
    {
        await _domainEventsTimeline.RefreshEvents(cancellationToken);
    }
}
