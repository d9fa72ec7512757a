using System.ComponentModel.DataAnnotations;
using TELTATRO.DocumentApprover.Core.Domain.Model;
using TELTATRO.DocumentApprover.Core.Repositories;
using TELTATRO.DocumentApprover.UI.Components.Model;
using TELTATRO.DocumentApprover.UI.Components.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Syncfusion.Blazor.Popups;

namespace TELTATRO.DocumentApprover.UI.Components;

public partial class SendApprovalRequestToAnotherUserDialog : ComponentBase
{
    /// <summary>
    /// THE request approver
    /// </summary>
    [Inject]
    private IRequestApprover RequestApprover { get; set; } = default!;

    /// <summary>
    /// Document reference repository
    /// </summary>
    [Inject]
    private IDocumentReferenceRepository DocumentReferenceRepository { get; set; } = default!;    
    
    /// <summary>
    /// THE tenant code
    /// </summary>
    [Parameter, EditorRequired]
    public string TenantCode { get; set; } = default!;

    /// <summary>
    /// The approval request page URL
    /// </summary>
    [Parameter, EditorRequired]
    public string ApprovalRequestPageURL { get; set; } = default!;    
    
    /// <summary>
    /// The approval request that has been sent... 
    /// </summary>
    [Parameter]
    public EventCallback<ApprovalRequestSentModel> ApprovalRequestSent { get; set; }    
    
    public sealed class ApprovalRequestSentModel
    {
        public string ApprovalRequestURL { get; }
        
        public string CustomerEmail { get; }
        public string CustomerName { get;  }

        public ApprovalRequestSentModel(string approvalRequestURL, string customerEmail, string customerName)
        {
            ApprovalRequestURL = approvalRequestURL;
            CustomerEmail = customerEmail;
            CustomerName = customerName;
        }
    }
    
    /// <summary>
    /// Raising an exception
    /// </summary>
    [Parameter]
    public EventCallback<Exception> OnError { get; set; } 

    /// <summary>
    /// THE dialog
    /// </summary>
    private SfDialog _userDetailsDialog = default!;    
    
    /// <summary>
    /// THE document ID
    /// </summary>
    private Guid _documentReferenceID;    
    
    private string? _approvalRequestEmailSubject;
    
    /// <summary>
    /// The form data
    /// </summary>
    private UserInfo _userInfoModel = new();
    
    /// <summary>
    /// The form id - used for setting tab indexes so labels and inputs match
    /// </summary>
    private Guid _formID = Guid.NewGuid();
    
    /// <summary>
    /// Set when submission is in progress
    /// </summary>
    private bool _isSubmitInProgress = false;
    
    private string? _previousCustomerEmail;
    
    /// <summary>
    /// THE form
    /// </summary>
    private sealed class UserInfo
    {
        [Required]
        public string? CustomerName { get; set; }

        [Required]
        [EmailAddress]
        public string? CustomerEmail { get; set; }
    }

    /// <summary>
    /// Shows the user details dialog
    /// </summary>
    public async Task ShowDialog(Guid documentReferenceID, string? previousCustomerEmail, string approvalRequestEmailSubject)
    {
        try
        {
            _documentReferenceID = documentReferenceID;
            _approvalRequestEmailSubject = approvalRequestEmailSubject;
            _userInfoModel = new();
            _previousCustomerEmail = previousCustomerEmail;
            StateHasChanged();

            await _userDetailsDialog.ShowAsync();
        }
        catch (Exception ex)
        {
            await OnError.InvokeAsync(ex);
        }
    }    
    
    /// <summary>
    /// Ensures it has a good default height when its shown
    /// </summary>
    /// <param name="args"></param>
    private void onOpen(BeforeOpenEventArgs args)
    {
        args.MaxHeight = "360px";
    }
    
    /// <summary>
    /// Sends the approval request to another person
    /// </summary>
    private async Task SendApprovalRequestToAnotherUser()
    {
        try
        {
            //Disables the send button and shows a spinner
            _isSubmitInProgress = true;
            StateHasChanged();

            DocumentReference documentReference = await DocumentReferenceRepository.GetDocument(TenantCode, _documentReferenceID, CancellationToken.None);

            Guid? documentRevisionID = documentReference.CurrentDocumentRevisionID;
            
            //Creates the approval request
            ForwardApprovalRequestResult result = await this.RequestApprover.ForwardApprovalRequest(
                TenantCode, _documentReferenceID, documentRevisionID, ApprovalRequestPageURL, _approvalRequestEmailSubject, _previousCustomerEmail, _userInfoModel.CustomerName!, _userInfoModel.CustomerEmail!, 
                approvalRequestPageInfo => "<html><body><a href='" + approvalRequestPageInfo.ApprovalRequestPageUniqueURL + "'>Approve document</a></body></html>", documentReference.CreatedBy);
            
            //Re-enable the submit button and remove the spinner
            _isSubmitInProgress = false;
            StateHasChanged();
            
            //Notifies the caller that approval requests has been sent..
            await ApprovalRequestSent.InvokeAsync(new(result.ApprovalRequestURL, _userInfoModel.CustomerEmail!, _userInfoModel.CustomerName!));

            //Hides the dialog
            await _userDetailsDialog.HideAsync();
        }
        catch (Exception ex)
        {
            await OnError.InvokeAsync(ex);
        }
    }
}
