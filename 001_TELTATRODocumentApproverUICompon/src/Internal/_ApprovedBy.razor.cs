using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.Common.OtherExtensions;
using TELTATRO.DocumentApprover.Core.Domain.Model;
using TELTATRO.DocumentApprover.Core.Domain.Model.DocumentReferenceParts;
using TELTATRO.DocumentApprover.Core.Repositories;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Syncfusion.Blazor.Spinner;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TELTATRO.DocumentApprover.UI.Components.Internal
{
    public class _ApprovedBy : ComponentBase
    {
        [Inject] private IDocumentReferenceRepository DocumentReferenceRepository { get; set; } = null!;
        [Inject] private IEventStore EventStore { get; set; } = null!;

        [EditorRequired][Parameter] public Guid DocumentReferenceID { get; set; }
        [EditorRequired][Parameter] public string TenantCode { get; set; }
        [Parameter] public EventCallback<Exception> OnError { get; set; }

        private bool _isLoading = true;

        private IReadOnlyList<Approver> _approvedBy;

        private string AppvoedByText => _approvedBy.Select(q => q.Name + " (" + q.Email + ")").ToCsv();

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                try
                {
                    var doc = await DocumentReferenceRepository.GetDocument(TenantCode, DocumentReferenceID, CancellationToken.None);
                    _approvedBy = doc.ApprovedBy;
                }
                catch (Exception ex)
                {
                    await OnError.InvokeAsync(ex);
                }
                finally
                {
                    _isLoading = false;
                    StateHasChanged();
                }
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");

            if (_isLoading)
            {
                builder.OpenElement(1, "span");
                builder.AddAttribute(2, "style", "position: relative; width: 15px; padding-left: 25px");
                builder.OpenComponent<SfSpinner>(3);
                builder.AddComponentParameter(4, "Size", "15");
                builder.AddComponentParameter(5, "Visible", true);
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if (_approvedBy != null && _approvedBy.Any())
            {
                builder.AddMarkupContent(6, "<span>Approved by</span> ");
                builder.OpenElement(7, "span");
                builder.AddContent(8, AppvoedByText);
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(9, "<span>Has not been approved yet.</span>");
            }

            builder.CloseElement();
        }
    }
}
