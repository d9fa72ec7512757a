using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.DocumentApprover.Core.Domain.Events;
using TELTATRO.DocumentApprover.Core.Domain.Model;
using TELTATRO.DocumentApprover.UI.Components.Model;
using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor;
using Syncfusion.Blazor.PdfViewer;
using Syncfusion.Blazor.SfPdfViewer;

namespace TELTATRO.DocumentApprover.UI.Components;

public partial class ApprovedDocumentViewer : ComponentBase
{
    [Parameter, EditorRequired] public string TenantCode { get; set; } = null!;

    [Parameter] public Guid DocumentReferenceAggregateID { get; set; }

    [Inject]
    private IEventStore EventStore { get; set; } = null!;
    
    /// <summary>
    /// Raising an exception
    /// </summary>
    [Parameter]
    public EventCallback<Exception> OnError { get; set; }
    
    /// <summary>
    /// If loading
    /// </summary>
    private bool _isLoading = true;
    
    /// <summary>
    /// Contains the error messages if any
    /// </summary>
    private string _errorMessage;
    
    /// <summary>
    /// Document reference
    /// </summary>
    private DocumentReference _documentReference;
    
    /// <summary>
    /// Raises an exception error
    /// </summary>
    /// <param name="ex"></param>
    private async Task HandleDocumentViewerError(Exception ex)
    {
        await OnError.InvokeAsync(ex);
    }
    
    /// <summary>
    /// Raises an exception error
    /// </summary>
    /// <param name="ex"></param>
    private async Task HandleApprovedByError(Exception ex)
    {
        await OnError.InvokeAsync(ex);
    }
    
    [Parameter]
    public string DocumentViewportHeight { get; set; } = "400px";
    
    [Parameter]
    public string DocumentViewportWidth { get; set; } = "100%";
}
