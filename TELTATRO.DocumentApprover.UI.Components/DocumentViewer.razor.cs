/*
 * Displays one stored document inside the viewer markup. After the first render it loads the
 * document reference for the given tenant and ID. For PDF content it reads the bytes from file
 * storage into a base64 data URI that the PDF viewer binds to. Print calls the viewer, and
 * Download re-reads the bytes and streams them to the page's downloadFileFromStream script.
 * Failures set a message shown above the content and pass the exception to OnError, while the
 * loading and unsupported flags choose which markup branch renders.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.DocumentApprover.Core.Domain.Model;
using TELTATRO.DocumentApprover.Core.Repositories;
using TELTATRO.DocumentApprover.Core.Services;
using TELTATRO.CQRS.Core.EventStore;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Navigations;
using Syncfusion.Blazor.SfPdfViewer;

namespace TELTATRO.DocumentApprover.UI.Components;

public partial class DocumentViewer : ComponentBase
{
    private bool _isUnsupportedFileType = false;

    [Inject] private IServiceProvider Services { get; set; }
    [Inject] private IDocumentReferenceRepository DocumentReferenceRepository { get; set; }
    [Inject] private IEventStore EventStore { get; set; }
    [Inject] private IJSRuntime JS { get; set; }

    [Parameter] public string DocumentViewportHeight { get; set; } = "400px";
    [Parameter] public string DocumentViewportWidth { get; set; } = "100%";

    [Parameter, EditorRequired]
    public Guid DocumentReferenceID { get; set; }

    [Parameter, EditorRequired]
    public string TenantCode { get; set; }

    [Parameter]
    public EventCallback<Exception> OnError { get; set; }

    /// <summary>
    /// Resolved on every access, and null when no storage is registered, because the "as" cast
    /// yields null.
    /// </summary>
    private IApprovalRequestFileStorage FileStorage =>
        Services.GetService(typeof(IApprovalRequestFileStorage)) as IApprovalRequestFileStorage;

    // default sample document
    private string _filePath = "https://www.w3.org/WAI/ER/tests/xhtml/testfiles/resources/pdf/dummy.pdf";

    private SfPdfViewer2 _pdfViewer2;
    private bool _isLoading = true;
    private string _errorMessage;

    /// <summary>
    /// Loading starts only after the first render, so the markup shows "Loading..." until
    /// _isLoading is cleared below.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                _documentReferenceToDisplay = await GetCurrentDocumentReference();

                // build appropriate viewer based on document content type
                switch (_documentReferenceToDisplay.DocumentContentType)
                {
                    case "application/pdf":
                        await ViewPdf();
                        break;
                    default:
                        // Any other content type, including null, shows the "Unable to show the file"
                        // text and never renders the viewer.
                        _isUnsupportedFileType = true;
                        break;
                }
            }
            catch (Exception ex)
            {
                _errorMessage = "Error: failed to load document";
                await OnError.InvokeAsync(ex);
            }

            _isLoading = false;
            // OnAfterRenderAsync does not re-render by itself, so this call replaces the loading
            // text with the result.
            StateHasChanged();
        }
    }

    private DocumentReference _documentReferenceToDisplay;

    private async Task<DocumentReference> GetCurrentDocumentReference(CancellationToken cancellation = default)
    {
        var documentReference =  
            await DocumentReferenceRepository.GetDocument(
                TenantCode, 
                DocumentReferenceID,
                cancellation);  
        
        // A null result from the repository becomes an exception instead of a null reference.
        return documentReference ?? throw new Exception($"Unable to get document with reference ID {DocumentReferenceID}");
    }

    private async Task ViewPdf()
    {
        try
        {
            var documentBytes = await _documentReferenceToDisplay.GetDocumentBytes(FileStorage, CancellationToken.None);
            var base64String = Convert.ToBase64String(documentBytes);
            // The viewer binds DocumentPath, so replacing the default path with this data URI
            // makes it show the stored bytes; every three bytes become four base64 characters.
            _filePath = "data:application/pdf;base64," + base64String;
        }
        catch (Exception ex)
        {
            _errorMessage = "Error: failed to load document";
            await OnError.InvokeAsync(ex);
        }
        finally
        {
            StateHasChanged();
        }
    }

    public async Task Print(ClickEventArgs args)
    {
        try
        {
            // _pdfViewer2 is set through @ref only when the viewer branch has rendered, which
            // means a PDF has loaded.
            await _pdfViewer2.PrintAsync();
        }
        catch (Exception ex)
        {
            _errorMessage = "Error: failed to print document";
            await OnError.InvokeAsync(ex);
        }
        finally
        {
            StateHasChanged();
        }
    }

    public async Task Download(ClickEventArgs args)
    {
        try
        {
            var documentBytes = await _documentReferenceToDisplay.GetDocumentBytes(
                FileStorage, CancellationToken.None);
            var stream = new MemoryStream(documentBytes);
            // With its default settings, disposing the reference at the end of the method also
            // disposes the MemoryStream.
            using var streamRef = new DotNetStreamReference(stream);
            // A blank ExternalSystemRecordFriendlyID yields "approval.pdf"; otherwise the ID plus
            // ".pdf" becomes the file name.
            var fileName = string.IsNullOrWhiteSpace(_documentReferenceToDisplay.ExternalSystemRecordFriendlyID)
                ? "approval"
                : _documentReferenceToDisplay.ExternalSystemRecordFriendlyID;

            // Calls the window function defined in the razor markup. It builds a blob URL from the
            // streamed bytes, clicks a temporary anchor and then revokes the URL.
            await JS.InvokeVoidAsync("downloadFileFromStream", fileName + ".pdf", streamRef);
        }
        catch (Exception ex)
        {
            _errorMessage = "Error: failed to download document";
            await OnError.InvokeAsync(ex);
        }
        finally
        {
            StateHasChanged();
        }
    }
}
