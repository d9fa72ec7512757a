using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.DocumentApprover.Core.Domain.Model;
using TELTATRO.DocumentApprover.Core.Domain.Services;
using TELTATRO.DocumentApprover.Core.Repositories;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Navigations;
using Syncfusion.Blazor.SfPdfViewer;

namespace TELTATRO.DocumentApprover.UI.Components;

public class DocumentViewer : ComponentBase
{
    [Inject] private IDocumentReferenceRepository DocumentReferenceRepository { get; set; } = default!;
    [Inject] private IEventStore EventStore { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Parameter, EditorRequired] public Guid DocumentReferenceID { get; set; }
    [Parameter, EditorRequired] public string TenantCode { get; set; } = default!;
    [Parameter] public EventCallback<Exception> OnError { get; set; }

    /// <summary>
    /// Gets or sets the height of the component's document viewport. Must be a valid CSS <see href="https://developer.mozilla.org/en-US/docs/Web/CSS/height"/> value.
    /// </summary>
    [Parameter]
    public string DocumentViewportHeight { get; set; } = "400px";

    /// <summary>
    /// Gets or sets the width of the component's document viewport. Must be a valid CSS <see href="https://developer.mozilla.org/en-US/docs/Web/CSS/width"/> value.
    /// </summary>
    [Parameter]
    public string DocumentViewportWidth { get; set; } = "100%";

    private bool _isUnsupportedFileType = false;
    private bool _isLoading = true;
    private string _filePath = "https://www.w3.org/WAI/ER/tests/xhtml/testfiles/resources/pdf/dummy.pdf";
    private SfPdfViewer2 _pdfViewer2 = default!;
    private string? _errorMessage = null;
    private DocumentReference _documentReferenceToDisplay = default!;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _documentReferenceToDisplay = await GetCurrentDocumentReference();
            var documentType = _documentReferenceToDisplay.DocumentContentType;
            switch (documentType)
            {
                case "application/pdf":
                    await ViewPdf();
                    break;
                default:
                    _isUnsupportedFileType = true;
                    break;
            }

            _isLoading = false;
            StateHasChanged();
        }
    }

    private async Task<DocumentReference> GetCurrentDocumentReference(CancellationToken cancellation = new CancellationToken())
    {
        var docRef = await DocumentReferenceRepository.GetDocument(TenantCode, DocumentReferenceID, cancellation);
        return docRef
            ?? throw new Exception($"Unable to get document with reference ID {DocumentReferenceID}");
    }

    private async Task ViewPdf()
    {
        try
        {
            var docBytes = await _documentReferenceToDisplay.GetDocumentBytes();
            var base64File = Convert.ToBase64String(docBytes);
            _filePath = "data:application/pdf;base64," + base64File;
        }
        catch (Exception e)
        {
            _errorMessage = "Error: failed to load document";
            await OnError.InvokeAsync(e);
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
            await _pdfViewer2.PrintAsync();
        }
        catch (Exception e)
        {
            _errorMessage = "Error: failed to print document";
            await OnError.InvokeAsync(e);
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
            var docBytes = await _documentReferenceToDisplay.GetDocumentBytes();
            var fileStream = new MemoryStream(docBytes);
            using (var streamRef = new DotNetStreamReference(stream: fileStream))
            {
                var documentName = string.IsNullOrWhiteSpace(_documentReferenceToDisplay.ExternalSystemRecordFriendlyID)
                    ? "approval"
                    : _documentReferenceToDisplay.ExternalSystemRecordFriendlyID;
                await JS.InvokeVoidAsync("downloadFileFromStream", $"{documentName}.pdf", streamRef);
            }
        }
        catch (Exception e)
        {
            _errorMessage = "Error: failed to download document";
            await OnError.InvokeAsync(e);
        }
        finally
        {
            StateHasChanged();
        }
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<script type=\"text/javascript\">        window.downloadFileFromStream = async (fileName, contentStreamReference) => {\n            const arrayBuffer = await contentStreamReference.arrayBuffer();\n            const blob = new Blob([arrayBuffer]);\n            const url = URL.createObjectURL(blob);\n            const anchorElement = document.createElement('a');\n            anchorElement.href = url;\n            anchorElement.download = fileName ?? '';\n            anchorElement.click();\n            anchorElement.remove();\n            URL.revokeObjectURL(url);\n        }\n</script>\n");
        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "style", "min-width: " + DocumentViewportWidth + "; min-height: " + DocumentViewportHeight);
        if (!string.IsNullOrWhiteSpace(_errorMessage))
        {
            __builder.OpenElement(3, "div");
            __builder.AddContent(4, _errorMessage);
            __builder.CloseElement();
        }
        if (_isLoading)
        {
            __builder.AddMarkupContent(5, "<div>Loading...</div>");
        }
        else if (_isUnsupportedFileType)
        {
            __builder.AddMarkupContent(6, "<div>Unable to show the file</div>");
        }
        else
        {
            __builder.AddMarkupContent(7, "<div class=\"d-flex justify-content-end\">\n            0.5\" margin is recommended for printing.\n        </div>");
            __builder.OpenComponent<SfToolbar>(8);
            __builder.AddAttribute(9, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<ToolbarItems>(10);
                __builder2.AddAttribute(11, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<ToolbarItem>(12);
                    __builder3.AddComponentParameter(13, "PrefixIcon", (object)"e-pv-print-document-icon");
                    __builder3.AddComponentParameter(14, "Text", (object)"Print");
                    __builder3.AddComponentParameter(15, "TooltipText", (object)"Print");
                    __builder3.AddComponentParameter(16, "id", (object)"print");
                    __builder3.AddComponentParameter(17, "Align", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Syncfusion.Blazor.Navigations.ItemAlign>(ItemAlign.Center));
                    __builder3.AddComponentParameter(18, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Syncfusion.Blazor.Navigations.ClickEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Syncfusion.Blazor.Navigations.ClickEventArgs>(this, Print)));
                    __builder3.AddAttribute(19, "Template", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                    {
                        __builder4.AddMarkupContent(20, "<div><svg xmlns=\"http://www.w3.org/2000/svg\" width=\"16px\" viewBox=\"0 0 512 512\"><path d=\"M128 0C92.7 0 64 28.7 64 64v96h64V64H354.7L384 93.3V160h64V93.3c0-17-6.7-33.3-18.7-45.3L400 18.7C388 6.7 371.7 0 354.7 0H128zM384 352v32 64H128V384 368 352H384zm64 32h32c17.7 0 32-14.3 32-32V256c0-35.3-28.7-64-64-64H64c-35.3 0-64 28.7-64 64v96c0 17.7 14.3 32 32 32H64v64c0 35.3 28.7 64 64 64H384c35.3 0 64-28.7 64-64V384zM432 248a24 24 0 1 1 0 48 24 24 0 1 1 0-48z\"></path></svg>\n                            <span style=\"margin-left: 4px\">Print</span></div>");
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(21, "\n                ");
                    __builder3.OpenComponent<ToolbarItem>(22);
                    __builder3.AddComponentParameter(23, "PrefixIcon", (object)"e-pv-download-document-icon");
                    __builder3.AddComponentParameter(24, "Text", (object)"Download");
                    __builder3.AddComponentParameter(25, "TooltipText", (object)"Download");
                    __builder3.AddComponentParameter(26, "id", (object)"download");
                    __builder3.AddComponentParameter(27, "Align", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Syncfusion.Blazor.Navigations.ItemAlign>(ItemAlign.Center));
                    __builder3.AddComponentParameter(28, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Syncfusion.Blazor.Navigations.ClickEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Syncfusion.Blazor.Navigations.ClickEventArgs>(this, Download)));
                    __builder3.AddAttribute(29, "Template", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                    {
                        __builder4.AddMarkupContent(30, "<div><svg width=\"16px\" xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 512 512\"><path d=\"M288 32c0-17.7-14.3-32-32-32s-32 14.3-32 32V274.7l-73.4-73.4c-12.5-12.5-32.8-12.5-45.3 0s-12.5 32.8 0 45.3l128 128c12.5 12.5 32.8 12.5 45.3 0l128-128c12.5-12.5 12.5-32.8 0-45.3s-32.8-12.5-45.3 0L288 274.7V32zM64 352c-35.3 0-64 28.7-64 64v32c0 35.3 28.7 64 64 64H448c35.3 0 64-28.7 64-64V416c0-35.3-28.7-64-64-64H346.5l-45.3 45.3c-25 25-65.5 25-90.5 0L165.5 352H64zm368 56a24 24 0 1 1 0 48 24 24 0 1 1 0-48z\"></path></svg>\n                            <span style=\"margin-left: 4px\">Download</span></div>");
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
            __builder.OpenComponent<SfPdfViewer2>(31);
            __builder.AddComponentParameter(32, "Height", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(DocumentViewportHeight));
            __builder.AddComponentParameter(33, "Width", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(DocumentViewportWidth));
            __builder.AddComponentParameter(34, "EnableToolbar", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
            __builder.AddComponentParameter(35, "EnableAnnotation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
            __builder.AddComponentParameter(36, "EnableBookmarkPanel", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
            __builder.AddComponentParameter(37, "EnableAnnotationToolbar", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
            __builder.AddComponentParameter(38, "EnableNavigationToolbar", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
            __builder.AddComponentParameter(39, "DocumentPath", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_filePath));
            __builder.AddComponentReferenceCapture(40, (__value) => {
                _pdfViewer2 = (Syncfusion.Blazor.SfPdfViewer.SfPdfViewer2)__value;
            }
            );
            __builder.CloseComponent();
        }
        __builder.CloseElement();
    }
}
