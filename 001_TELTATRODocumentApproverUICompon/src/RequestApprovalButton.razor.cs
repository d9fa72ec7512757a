using TELTATRO.DocumentApprover.Core.Extensions;
using TELTATRO.DocumentApprover.Core.ReadModel;
using TELTATRO.DocumentApprover.Core.Services;
using TELTATRO.DocumentApprover.Core.TestSupport;
using TELTATRO.DocumentApprover.UI.Components.Internal;
using TELTATRO.DocumentApprover.UI.Components.Model;
using TELTATRO.DocumentApprover.UI.Components.Services;
using TELTATRO.DocumentApprover.UI.Components.TestSupport;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Popups;
using TELTATRO.Common.Logging;
using TELTATRO.Data.Core.Repositories;
using NodaTime;
using TELTATRO.Common.OtherExtensions;

namespace TELTATRO.DocumentApprover.UI.Components
{
  public partial class RequestApprovalButton : DocumentApproverComponentBase
  {
    [Inject] IDialogService DialogService { get; set; } = null!;
    [Inject] IErrorLogger ErrorLogger { get; set; } = null!;
    [Inject] IEntityRepository<DocumentStatus, Guid> DocumentStatusRepository { get; set; } = null!;
    [Inject] IGuidGenerator GuidGenerator { get; set; } = null!;
    [Inject] IRequestApprover RequestApprover { get; set; } = null!;
    [Inject] IApprovalRequestFileStorage ApprovalRequestFileStorage { get; set; } = null!;

    [ParameterAttribute] public Guid? DocumentReferenceAggregateID { get; set; } = null!;

    [ParameterAttribute] [EditorRequired] public string ApprovalRequestPageURL { get; set; } = null!;

    [ParameterAttribute] [EditorRequired] public Func<ApprovalRequestPageInfo, string> ApprovalRequestEmailContentFunc { get; set; } = null!;

    [ParameterAttribute] [EditorRequired] public string TenantCode { get; set; } = null!;
    [ParameterAttribute] [EditorRequired] public Func<RequestApprovalCustomer[]> CustomersFunc { get; set; } = null!;

    [ParameterAttribute] [EditorRequired] public string ApprovalRequestEmailSubject { get; set; } = null!;

    [ParameterAttribute] [EditorRequired] public DateTimeZone ApprovalTimeZone { get; set; } = null!;

    [Parameter] public string? Text { get; set; } = "Request Approval";

    [Parameter] public string? CssClass { get; set; } = null!;

    [ParameterAttribute] [EditorRequired] public Func<Task<DocumentContent>> GetDocumentContentFunc { get; set; } = null!;
    [ParameterAttribute] [EditorRequired] public string ExternalSystemRecordID { get; set; } = null!;
    [ParameterAttribute] public string? ExternalSystemRecordFriendlyID { get; set; }
    [ParameterAttribute] [EditorRequired] public string ApprovalRequestInitiatorUsername { get; set; } = null!;
    [Parameter] public string? ApprovalRequestInitiatorName { get; set; }
    [Parameter] public string? ApprovalRequestInitiatorEmail { get; set; }
    [Parameter] public EventCallback<ApprovalRequestSentArgs> ApprovalRequestSent { get; set; }
    [Parameter] public EventCallback<ApprovalRequestBeforeSendArgs> ApprovalRequestBeforeSend { get; set; }
    [Parameter] public EventCallback RequestApprovalResendCancelled { get; set; }
    [Parameter] public EventCallback<Exception> OnError { get; set; }

    [Parameter] public EventCallback<ButtonInitializationSucceededArgs> ButtonInitializationSucceeded { get; set; }

    private bool _isLoading = true;
    private bool _sendingRequest = false;
    private string? _errorMessage;
    private bool HasError => _errorMessage != null;

    public enum StageOfReadinessToSendRequestType
    {
      Ready = 1,
      HasOutstandingApprovalRequest = 2, 
    }
     
    public sealed class ButtonInitializationSucceededArgs{
      internal ButtonInitializationSucceededArgs() { }
      public required StageOfReadinessToSendRequestType StageOfReadinessToSendRequest {get; init;}
    }
    
    //When the button initializes, determine if the document has a pending Approval request already so we can inform the UI
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
      if(!firstRender) return;
      
      try
      {
        try
        {
          ThrowIfAnyRequiredParameterIsMissing();
          if(ButtonInitializationSucceeded.HasDelegate){
            var doc = ButtonInitializationSucceeded;
            var args = new ButtonInitializationSucceededArgs{
              StageOfReadinessToSendRequest = await TestIfDocumentHasOutstandingRequestApproval()
                ? StageOfReadinessToSendRequestType.HasOutstandingApprovalRequest
                : StageOfReadinessToSendRequestType.Ready
            };
            await doc.InvokeAsync(args);
          }
        }
        catch (Exception ex)
        {
          await HandleError(ex);
        }
      }
      finally
      {
        _isLoading = false;
        await UpdateUI();
      }
    }

    private void ThrowIfAnyRequiredParameterIsMissing()
    {
      if(String.IsNullOrWhiteSpace(TenantCode)) throw new ArgumentNullException(nameof(TenantCode));
    }

    private async Task OnRequestApprovalClick()
    {
      try
      {
        _errorMessage = null;
        _sendingRequest = true;

        await UpdateUI();

        await SendApprovalRequest();

      }
      catch (Exception ex)
      {
        await HandleError(ex);
      }
      finally
      {
        _sendingRequest = false;
        await UpdateUI();
      }
    }

    private async Task<bool> TestIfReadyToSendRequest()
    {
      var canSendRequest = true;
      if (await TestIfDocumentHasOutstandingRequestApproval())
      {
        var confirmed = await AskUserToConfirmRequestApprovalResend();
        canSendRequest = confirmed;
        if (!confirmed)
        {
          await RequestApprovalResendCancelled.InvokeAsync();
        }
      }

      return canSendRequest;
    }

    private async Task HandleError(Exception ex)
    {
      if (OnError.HasDelegate)
      {
        await OnError.InvokeAsync(ex);
      }
      else
      {
        _errorMessage = ex.Message;
        ErrorLogger.AddToErrorLog(ex, LogMetaData.Create(TenantCode));
        await UpdateUI();
      }
    }
    private async Task<bool> TestIfDocumentHasOutstandingRequestApproval()
    {
       if (DocumentReferenceAggregateID.HasValue)
       {
         var docStatus = await DocumentStatusRepository.GetByID(DocumentReferenceAggregateID.Value);
         return docStatus != null && !docStatus.IsApproved && !docStatus.IsArchived;
       }

       return false;
    }

    private async Task<bool> AskUserToConfirmRequestApprovalResend()
    {
      var confirmed = await DialogService.ConfirmAsync(
          "The customer has an outstanding approval already. Are you sure you want to resend the approval request again?", "Confirmation",new DialogOptions
          {
          PrimaryButtonOptions = new DialogButtonOptions
          {
            Content = "Send Request"
          },
          CancelButtonOptions = new DialogButtonOptions
          {
            Content = "Cancel"
          }
        });
        return confirmed;
    }
    private async Task SendApprovalRequest()
    {
      
      var approvalRequestBeforeSendArgs = new ApprovalRequestBeforeSendArgs();
      await ApprovalRequestBeforeSend.InvokeAsync(approvalRequestBeforeSendArgs);
      if(!approvalRequestBeforeSendArgs.Cancel)
      {
        var customers = CustomersFunc();
        VaildateCustomersAndThrowIfInvalid(customers);
        if(await TestIfReadyToSendRequest()){
          var documentReferenceID = DocumentReferenceAggregateID ?? GuidGenerator.NewGuid("doc ref ID");
          var documentRevisionID = GuidGenerator.NewGuid("doc revision ID");
          var documentContent = await GetDocumentContentFunc();
          var documentFileName = "doc" + documentRevisionID.RemoveDashes() + ".pdf";
          var documentURI = await ApprovalRequestFileStorage.StoreFile(documentReferenceID, 
                                                                       documentFileName, 
                                                                       documentContent.Bytes);

          foreach(var c in customers)
          {
            await RequestApprover.SendApprovalRequestEmail(TenantCode,
                                                            documentReferenceID,
                                                            documentRevisionID,
                                                            ApprovalRequestPageURL,
                                                            ApprovalRequestEmailSubject,
                                                            c.Email,
                                                            null,
                                                            ExternalSystemRecordID,
                                                            c.ID, 
                                                            c.FriendlyID,
                                                            ExternalSystemRecordFriendlyID,
                                                            ApprovalRequestEmailContentFunc, 
                                                            documentURI,
                                                            documentContent.ContentType,
                                                            ApprovalTimeZone,
                                                            ApprovalRequestInitiatorUsername,
                                                            ApprovalRequestInitiatorName,
                                                            ApprovalRequestInitiatorEmail);
          }
          await ApprovalRequestSent.InvokeAsync(new ApprovalRequestSentArgs(documentReferenceID));
        }
      }
    }

    void VaildateCustomersAndThrowIfInvalid(RequestApprovalCustomer[] customers)
    {
      if (customers == null || customers.Length == 0) throw new ArgumentNullException(nameof(customers));
      foreach(var c in customers)
      {
        if (!c.Email.IsValidEmail()) throw new ArgumentNullException(nameof(RequestApprovalCustomer.Email));
        if (String.IsNullOrWhiteSpace(c.ID)) throw new ArgumentNullException(nameof(RequestApprovalCustomer.ID));
        if (String.IsNullOrWhiteSpace(c.FriendlyID)) throw new ArgumentNullException(nameof(RequestApprovalCustomer.FriendlyID));
      }
    }
  }
}
