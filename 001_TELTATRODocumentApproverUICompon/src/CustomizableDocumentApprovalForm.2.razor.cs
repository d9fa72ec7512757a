using TELTATRO.Common.Logging;
using TELTATRO.DataGenerator.Core.Generators;
using TELTATRO.DocumentApprover.Core.Domain.Commands;
using TELTATRO.DocumentApprover.Core.Domain.Events;
using TELTATRO.DocumentApprover.Core.Domain.Model;
using TELTATRO.DocumentApprover.Core.EventSource;
using TELTATRO.DocumentApprover.Core.Repositories;
using TELTATRO.DocumentApprover.Core.Services;
using TELTATRO.DocumentApprover.UI.Components.Internal;
using TELTATRO.DocumentApprover.UI.Components.Model;
using TELTATRO.EventSourcing.UI.Components;
using Blazored.SessionStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Html;
using Microsoft.JSInterop;
using NodaTime;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.SfPdfViewer;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.CQRS.Core.EventStore;

namespace TELTATRO.DocumentApprover.UI.Components;

public class CustomizableDocumentApprovalForm<TDocumentApprovalFormModel>: ComponentBase, IDisposable where TDocumentApprovalFormModel : BasicDocumentApprovalFormModel, new()
{
    [Inject]
    private IDocumentReferenceRepository DocumentReferenceRepository { get; set; } = null!;
    [Inject]
    private ISecretApprovalRequestPageLinkBuilder SecretApprovalRequestPageLinkBuilder { get; set; } = null!;
    [Inject]
    private IApprovalRequestFileStorage ApprovalRequestFileStorage { get; set; } = null!;
    [Inject]
    private IPDFService PDFService { get; set; } = null!;
    [Inject]
    private IErrorLogger ErrorLogger { get; set; } = null!;
    [Parameter]
    [EditorRequired]
    public string TenantCode { get; set; } = null!;
    [Inject]
    private NavigationManager NavManager { get; set; } = null!;
    [Inject]
    private IHashService HashService { get; set; } = null!;
    [Inject]
    private IPubSub PubSub { get; set; } = null!;
    [Inject]
    private ISessionStorageService SessionStorage { get; set; } = null!;
    [Inject]
    private IEventStore EventStore { get; set; } = null!;
    [Inject]
    private IEmailSender EmailSender { get; set; } = null!;
    [Inject]
    private IMessageDispatcher MessageDispatcher { get; set; } = null!;
    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;
    private Guid _documentReferenceID;
    private bool _isLoading = true;
    private string? _browserTabSessionID;
    private bool _isRequestApprovalURLCorrect;
    private bool _isIdentityVerified;
    private bool _codeRejected;
    private bool _codeExpired;
    private bool _showVerificationCodeForm;
    private bool _isDocumentApproved;
    private bool _isDocumentArchived;
    private const int _verificationCodeSymbolsCount = 6;
    private readonly List<IPubSubSubscription> _subscriptions = new();
    private bool _alreadySubscribedToEvents;
    private bool _userAgreedToTerms;
    private TDocumentApprovalFormModel _documentApprovalModel = new();
    private SendApprovalRequestToAnotherUserDialog? _sendApprovalRequestToAnotherUserDialog;
    private string? _emailOfNewApprovalRequest;
    private string? _nameOfNewApprovalRequest;
    private readonly VerificationCodeInput _verificationCodeInputModel = new();
    private string? _errorMessage;
    private Guid _documentReferenceIDToDisplay;
    [Parameter]
    [EditorRequired]
    public string VerificationCodeEmailSubject { get; set; } = null!;
    [Parameter]
    [EditorRequired]
    public string DocumentApprovedEmailConfirmationSubject { get; set; } = null!;
    [Parameter]
    [EditorRequired]
    public string DocumentApprovedEmailConfirmationContent { get; set; } = null!;
    [Parameter]
    [EditorRequired]
    public string ApprovalRequestPageURL { get; set; } = null!;
    [Parameter]
    public EventCallback IncorrectRequestApprovalLink { get; set; }
    [Parameter]
    public HtmlString? ToAcceptThisDocumentBlurb { get; set; }
    [Parameter]
    public HtmlString? WhatToDoWithVerificationCodeEmailBlurb { get; set; }
    [Parameter]
    public EventCallback<RightBeforeDocumentApprovedArgs<TDocumentApprovalFormModel>> RightBeforeDocumentApproved { get; set; }
    [Parameter]
    public Func<(string tenantCode, string hashedCustomerEmail, ZonedDateTime dt), string>? CustomDocumentTimestampGeneratorFunc { get; set; } = null;
    [Parameter]
    public RenderFragment<(TDocumentApprovalFormModel approvalModel, bool cannotAcceptDocument)>? BelowMandatoryDocumentApprovalFormFields { get; set; } = null;
    /// <summary>
    /// Returns true once the user has ticked the checkbox confirming they have the authority to accept the document
    /// </summary>
    private bool CanAcceptDocument => _userAgreedToTerms;
    /// <summary>
    /// Returns true if the document is either approved or archived
    /// </summary>
    private bool CannotAcceptDocument => _isDocumentApproved || _isDocumentArchived;
    [Parameter]
    public EventCallback<Exception> OnError { get; set; }
    [Parameter]
    public bool IsDebugMode { get; set; } = false;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        SubscribeToEvents();
    }
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                if (_isRequestApprovalURLCorrect = SecretApprovalRequestPageLinkBuilder.TestIfLinkIsValid(NavigationManager.Uri, out Guid? docRefIDTemp, out Guid? documentRevisionID, out string? hashedCustomerEmail))
                {
                    _documentReferenceID = docRefIDTemp!.Value; //If URL is correct then Guid documentReferenceID can't be null

                    var docReference = await GetCurrentDocumentReference();
                    if (docReference.CurrentDocumentRevisionID != null && docReference.CurrentDocumentRevisionID != documentRevisionID)
                        RedirectToCurrentDocumentRevision(docReference, hashedCustomerEmail);
                    else
                        await ViewDocument(docReference, hashedCustomerEmail!);
                }
                else
                    await IncorrectRequestApprovalLink.InvokeAsync();
            }
            catch (Exception ex)
            {
                await HandleError(ex);
            }
            finally
            {
                _isLoading = false;
                StateHasChanged();
            }
        }
    }
    private async Task ViewDocument(DocumentReference docReference, string hashedCustomerEmail)
    {
        _browserTabSessionID = await GetBrowserTabSessionID();
        var customer = docReference.GetCustomerByHashedCustomerEmail(HashService, hashedCustomerEmail);

        await MessageDispatcher.SendCommand(new ViewDocument(PubSub, HashService, EmailSender, TenantCode, _browserTabSessionID, hashedCustomerEmail, WhatToDoWithVerificationCodeEmailBlurb, VerificationCodeEmailSubject)
        {
            ID = Guid.NewGuid(),
            AggregateID = _documentReferenceID,
            IdentityVerificationAlreadyCompleted = await TestIfUserAlreadyHasDocumentAccess(docReference.CurrentDocumentRevisionID),
            VerificationCodeOverride = new NumericStringGenerator(_verificationCodeSymbolsCount).GetNext() //random numeric string of size _verificationCodeSymbolsCount
        },TenantCode?.Trim());
    }

    private void RedirectToCurrentDocumentRevision(DocumentReference docReference, string? hashedCustomerEmail)
    {
        var customer = docReference.GetCustomerByHashedCustomerEmail(HashService, hashedCustomerEmail);

        //latest revision was copied and must come with new secret link
        string approvalRequestLinkToLatestRevision = SecretApprovalRequestPageLinkBuilder.BuildCompleteSecretLink(
            _documentReferenceID,
            docReference.CurrentDocumentRevisionID!.Value,
            customer.CustomerEmail,
            ApprovalRequestPageURL);

        NavigationManager.NavigateTo(approvalRequestLinkToLatestRevision, true);
    }

    private void SubscribeToEvents()
    {
        if (_alreadySubscribedToEvents)
            return; //dont do this if we already subscribed
        _subscriptions.AddRange(new List<IPubSubSubscription>(){
            PubSub.Subscribe<IdentityVerified>(HandleIdentityVerified),
            PubSub.Subscribe<DocumentApproved>(HandleDocumentApproved),
            PubSub.Subscribe<VerificationCodeAccepted>(HandleVerificationCodeAccepted),
            PubSub.Subscribe<VerificationCodeSent>(HandleVerificationCodeSent),
            PubSub.Subscribe<VerificationCodeRejected>(HandleVerificationCodeRejected),
            PubSub.Subscribe<VerificationCodeExpired>(HandleVerificationCodeExpired),
            PubSub.Subscribe<TriedToAccessDocumentWithoutVerification>(HandleTriedToAccessDocumentWithoutVerification),
        });
        _alreadySubscribedToEvents = true;
    }

    private async Task HandleIdentityVerified(IdentityVerified e)
    {
        await InvokeAsync(async () =>
        {
            try
            {
                if (e.DeviceID == _browserTabSessionID)
                {
                    var documentReference = await GetCurrentDocumentReference();
                    _isDocumentApproved = documentReference.IsApproved;
                    _isDocumentArchived = documentReference.IsArchived;
                    _documentApprovalModel = GetApprovalModelFromDocumentReference(documentReference);
                    _documentReferenceIDToDisplay = _documentReferenceID;
                    _isIdentityVerified = true;
                }
            }
            catch (Exception ex)
            {
                await HandleError(ex);
            }
            finally
            {
                StateHasChanged();
            }
        });
    }
    private TDocumentApprovalFormModel GetApprovalModelFromDocumentReference(DocumentReference doc)
    {
        var hashedCustomerEmail = SecretApprovalRequestPageLinkBuilder.GetHashedCustomerEmailFromLink(NavigationManager.Uri);
        var customer = doc.GetCustomerByHashedCustomerEmail(HashService, hashedCustomerEmail);
        
        var approver = doc.GetApproverByHashedCustomerEmail(HashService, hashedCustomerEmail);

        TDocumentApprovalFormModel approvalModel = new()
        {
            ApproverName = approver?.Name,
            CustomerEmail = customer?.CustomerEmail
        };

        approvalModel.ParsePropertiesFromAdditionalDocumentInfo(doc.AdditionalInfo);

        return approvalModel;
    }
    private async Task HandleVerificationCodeSent(VerificationCodeSent e)
    {
        try
        {
            if (IsDebugMode)
                ErrorLogger.AddToSystemLog($"{nameof(HandleVerificationCodeSent)}: DeviceID: {e.DeviceID}, Sender Response Message: {e.SenderResponseMessage}",
                    LogMetaData.Create(TenantCode, e.AggregateID, new[] { e.DeviceID }));


            if (e.DeviceID == _browserTabSessionID)
                await RememberVerificationCodeSent();
        }
        catch (Exception ex)
        {
            await HandleError(ex);
        }
    }
    private async Task HandleVerificationCodeAccepted(VerificationCodeAccepted e)
    {
        await InvokeAsync(async () =>
        {
            try
            {
                if (IsDebugMode)
                    ErrorLogger.AddToSystemLog($"{nameof(HandleVerificationCodeAccepted)}: DeviceID: {e.DeviceID}",
                        LogMetaData.Create(TenantCode, e.AggregateID, new[] { e.DeviceID }));

                if (e.DeviceID == _browserTabSessionID)
                    await RememberSucceededIdentityVerification(e.DocumentRevisionID);

            }
            catch (Exception ex)
            {
                await HandleError(ex);
            }
            finally
            {
                StateHasChanged();
            }
        });
    }
    private async Task RememberSucceededIdentityVerification(Guid? documentRevisionID)
    {
        await SessionStorage.SetItemAsync("DocAccess" + _browserTabSessionID,
            HashService.GetStringHash($"DocAccess{_browserTabSessionID}{documentRevisionID}"));
    }
    private async Task RememberVerificationCodeSent()
    {
        await SessionStorage.SetItemAsync("DocVerCode" + _browserTabSessionID,
            HashService.GetStringHash($"DocVerCode{_browserTabSessionID}"));
    }
    private async Task<string?> GetBrowserTabSessionID()
    {
        if (!await SessionStorage.ContainKeyAsync("DocApprovalSessionID"))
            await SessionStorage.SetItemAsync("DocApprovalSessionID", Guid.NewGuid().ToString());

        return await SessionStorage.GetItemAsync<string>("DocApprovalSessionID");
    }
    public async Task HandleVerificationCodeRejected(VerificationCodeRejected e)
    {
        await InvokeAsync(async () =>
        {
            try
            {
                if (IsDebugMode)
                    ErrorLogger.AddToSystemLog($"{nameof(HandleVerificationCodeRejected)}: DeviceID: {e.DeviceID}",
                        LogMetaData.Create(TenantCode, e.AggregateID, new[] { e.DeviceID }));

                if (e.DeviceID == _browserTabSessionID)
                    _codeRejected = true;
            }
            catch (Exception ex)
            {
                await HandleError(ex);
            }
            finally
            {
                StateHasChanged();
            }
        });
    }
    public async Task HandleTriedToAccessDocumentWithoutVerification(TriedToAccessDocumentWithoutVerification e)
    {
        await InvokeAsync(() =>
        {
            if (IsDebugMode)
                ErrorLogger.AddToSystemLog($"{nameof(HandleTriedToAccessDocumentWithoutVerification)}: DeviceID: {e.DeviceID}",
                    LogMetaData.Create(TenantCode, e.AggregateID, new[] { e.DeviceID }));

            if (e.DeviceID == _browserTabSessionID)
                _showVerificationCodeForm = true;
            StateHasChanged();
        });
    }
    public async Task HandleVerificationCodeExpired(VerificationCodeExpired e)
    {
        await InvokeAsync(async () =>
        {
            try
            {
                if (IsDebugMode)
                    ErrorLogger.AddToSystemLog($"{nameof(HandleVerificationCodeExpired)}: DeviceID: {e.DeviceID}",
                        LogMetaData.Create(TenantCode, e.AggregateID, new[] { e.DeviceID }));

                if (e.DeviceID == _browserTabSessionID)
                    _codeExpired = true;
            }
            catch (Exception ex)
            {
                await HandleError(ex);
            }
            finally
            {
                StateHasChanged();
            }
        });
    }
    /// <summary>
    /// Occurs when user submits the verification code
    /// </summary>
    private async Task OnVerifyCodeClick()
    {
        try
        {
            var hashedCustomerEmail = SecretApprovalRequestPageLinkBuilder.GetHashedCustomerEmailFromLink(NavigationManager.Uri);
            await MessageDispatcher.SendCommand(new EnterVerificationCode(HashService, PubSub, _verificationCodeInputModel.Code.Trim(), _browserTabSessionID!, hashedCustomerEmail)
            {
                ID = Guid.NewGuid(),
                AggregateID = _documentReferenceID
            }, TenantCode?.Trim());
        }
        catch (Exception ex)
        {
            await HandleError(ex);
        }
    }
    private async Task SaveDocumentApproval()
    {
        try
        {
            var rightBeforeDocumentApprovedArgs = new RightBeforeDocumentApprovedArgs<TDocumentApprovalFormModel>(_documentApprovalModel);
            await RightBeforeDocumentApproved.InvokeAsync(rightBeforeDocumentApprovedArgs);

            var hashedCustomerEmail = SecretApprovalRequestPageLinkBuilder.GetHashedCustomerEmailFromLink(NavigationManager.Uri);
            await MessageDispatcher.SendCommand(new ApproveDocument(
                EmailSender, PubSub,
                HashService, PDFService,
                TenantCode?.Trim(), _browserTabSessionID!, hashedCustomerEmail,
                _documentApprovalModel.ApproverName!.Trim(),
                DocumentApprovedEmailConfirmationSubject,
                DocumentApprovedEmailConfirmationContent,
                rightBeforeDocumentApprovedArgs.AdditionalDocumentApprovalParameters)
            {
                ID = Guid.NewGuid(), AggregateID = _documentReferenceID,
                CustomDocumentTimestampGeneratorFunc = CustomDocumentTimestampGeneratorFunc,
                ApprovalRequestFileStorage = ApprovalRequestFileStorage
            }, TenantCode?.Trim());
        }
        catch (Exception ex)
        {
            await HandleError(ex);
        }
    }
    private async Task<bool> TestIfUserAlreadyHasDocumentAccess(Guid? documentRevisionID)
    {
        string? value = await SessionStorage.GetItemAsync<string>("DocAccess" + _browserTabSessionID);
        return HashService.CheckStringHashIsValid($"DocAccess{_browserTabSessionID}{documentRevisionID}", value);
    }
    private async Task<bool> TestIfVerificationCodeAlreadySent()
    {
        string? value = await SessionStorage.GetItemAsync<string>("DocVerCode" + _browserTabSessionID);
        return HashService.CheckStringHashIsValid($"DocVerCode{_browserTabSessionID}", value);
    }

    public async Task HandleDocumentApproved(DocumentApproved e)
    {
        await InvokeAsync(async () =>
        {
            try
            {
                if (IsDebugMode)
                    ErrorLogger.AddToSystemLog($"{nameof(HandleDocumentApproved)}: DeviceID: {e.DeviceID}, Approver: {e.ApproverName}, Sender Response Message: {e.SenderResponseMessage}",
                        LogMetaData.Create(TenantCode, e.AggregateID, new[] { e.DeviceID }));

                if (e.DeviceID == _browserTabSessionID)
                {
                    var documentReference = await GetCurrentDocumentReference();
                    _isDocumentApproved = true;
                    _documentApprovalModel = GetApprovalModelFromDocumentReference(documentReference);
                }
            }
            catch (Exception ex)
            {
                await HandleError(ex);
            }
            finally
            {
                StateHasChanged();
            }
        });
    }
    private async Task AskUserDetails()
    {
        var hashedCustomerEmail = SecretApprovalRequestPageLinkBuilder.GetHashedCustomerEmailFromLink(NavigationManager.Uri);
        var documentReference = await GetCurrentDocumentReference();
        var customer = documentReference.GetCustomerByHashedCustomerEmail(HashService, hashedCustomerEmail);

#pragma warning disable CS8604 // Possible null reference argument.
        await _sendApprovalRequestToAnotherUserDialog.ShowDialog(_documentReferenceID, customer.CustomerEmail, "The link for approval");
#pragma warning restore CS8604 // Possible null reference argument.
    }
    private async Task<DocumentReference> GetCurrentDocumentReference(CancellationToken cancellation = default)
    {
#pragma warning disable CS8603 // Possible null reference return.
        return await DocumentReferenceRepository.GetDocument(TenantCode, _documentReferenceID, cancellation) ??
               throw new Exception($"Unable to get document with reference ID {_documentReferenceID}");
#pragma warning restore CS8603 // Possible null reference return.
    }
    private async Task ApprovalRequestSentToAnotherUser(SendApprovalRequestToAnotherUserDialog.ApprovalRequestSentModel approvalRequestSentModel)
    {
        try
        {
            NavManager.NavigateTo(approvalRequestSentModel.ApprovalRequestURL, false, true);

            _emailOfNewApprovalRequest = approvalRequestSentModel.CustomerEmail;
            _nameOfNewApprovalRequest = approvalRequestSentModel.CustomerName;
        }
        catch (Exception ex)
        {
            await HandleError(ex);
        }
        finally
        {
            StateHasChanged();
        }
    }
    private async Task HandleSendApprovalToAnotherUserError(Exception ex)
    {
        await OnError.InvokeAsync(ex);
    }

    private async Task HandleError(Exception ex)
    {
        if (OnError.HasDelegate)
            await OnError.InvokeAsync(ex);
        else
        {
            _errorMessage = ex.Message;
            StateHasChanged();
        }
    }
    private async Task OnDocumentViewerError(Exception ex)
    {
        await HandleError(ex);
    }
    public void Dispose()
    {
        _subscriptions.ForEach(q => q.Unsubscribe());
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_isLoading)
        {
            builder.AddMarkupContent(0, "<div>Loading...</div>");
            return;
        }

        if (!string.IsNullOrEmpty(_errorMessage))
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "alert alert-danger");
            builder.OpenElement(3, "p");
            builder.AddContent(4, "ERROR: ");
            builder.AddContent(5, _errorMessage);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (!_isRequestApprovalURLCorrect)
            return;

        if (_isIdentityVerified)
        {
            if (ToAcceptThisDocumentBlurb != null)
            {
                builder.OpenElement(6, "p");
                builder.AddAttribute(7, "class", "mt-2");
                builder.AddContent(8, (object)ToAcceptThisDocumentBlurb);
                builder.CloseElement();
            }

            builder.OpenComponent<EditForm>(9);
            builder.AddComponentParameter(10, "Model", _documentApprovalModel);
            builder.AddComponentParameter(11, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveDocumentApproval));
            builder.AddAttribute(12, "ChildContent", (RenderFragment<EditContext>)(context => BuildApprovalFormContent));
            builder.CloseComponent();

            builder.OpenComponent<DocumentViewer>(13);
            builder.AddComponentParameter(14, "OnError", EventCallback.Factory.Create<Exception>(this, OnDocumentViewerError));
            builder.AddComponentParameter(15, "DocumentReferenceID", _documentReferenceIDToDisplay);
            builder.AddComponentParameter(16, "TenantCode", TenantCode?.Trim());
            builder.CloseComponent();
        }
        else
        {
            if (_codeRejected)
                builder.AddMarkupContent(17, "<p class=\"alert alert-warning\">Rejected!</p>");
            else if (_codeExpired)
                builder.AddMarkupContent(18, "<p class=\"alert alert-warning\">Expired!</p>");

            if (_showVerificationCodeForm)
            {
                builder.OpenComponent<EditForm>(19);
                builder.AddComponentParameter(20, "Model", _verificationCodeInputModel);
                builder.AddComponentParameter(21, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnVerifyCodeClick));
                builder.AddAttribute(22, "ChildContent", (RenderFragment<EditContext>)(context => BuildVerificationCodeFormContent));
                builder.CloseComponent();
            }
        }

        builder.OpenComponent<SendApprovalRequestToAnotherUserDialog>(23);
        builder.AddComponentParameter(24, "OnError", EventCallback.Factory.Create<Exception>(this, HandleSendApprovalToAnotherUserError));
        builder.AddComponentParameter(25, "TenantCode", TenantCode?.Trim());
        builder.AddComponentParameter(26, "ApprovalRequestSent", EventCallback.Factory.Create<SendApprovalRequestToAnotherUserDialog.ApprovalRequestSentModel>(this, ApprovalRequestSentToAnotherUser));
        builder.AddComponentParameter(27, "ApprovalRequestPageURL", ApprovalRequestPageURL);
        builder.AddComponentReferenceCapture(28, value => _sendApprovalRequestToAnotherUserDialog = (SendApprovalRequestToAnotherUserDialog)value);
        builder.CloseComponent();
    }

    private void BuildApprovalFormContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();
        builder.OpenComponent<ValidationSummary>(1);
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "mb-3 p-3 border");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "style", "max-width: 600px");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "mb-3");
        builder.AddMarkupContent(8, "<label>Name</label>");
        builder.OpenComponent<InputText>(9);
        builder.AddComponentParameter(10, "class", "form-control");
        builder.AddComponentParameter(11, "readonly", CannotAcceptDocument);
        builder.AddComponentParameter(12, "Value", _documentApprovalModel.ApproverName);
        builder.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _documentApprovalModel.ApproverName = value));
        builder.AddComponentParameter(14, "ValueExpression", (Expression<Func<string>>)(() => _documentApprovalModel.ApproverName!));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "mb-3");
        builder.AddMarkupContent(17, "<label>Email</label>");
        builder.OpenComponent<InputText>(18);
        builder.AddComponentParameter(19, "class", "form-control");
        builder.AddComponentParameter(20, "readonly", true);
        builder.AddComponentParameter(21, "Value", _documentApprovalModel.CustomerEmail);
        builder.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _documentApprovalModel.CustomerEmail = value));
        builder.AddComponentParameter(23, "ValueExpression", (Expression<Func<string>>)(() => _documentApprovalModel.CustomerEmail!));
        builder.CloseComponent();
        builder.CloseElement();

        if (BelowMandatoryDocumentApprovalFormFields != null)
            builder.AddContent(24, BelowMandatoryDocumentApprovalFormFields((_documentApprovalModel, CannotAcceptDocument)));

        builder.CloseElement();

        builder.OpenElement(25, "div");
        if (_isDocumentApproved)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "text-success");
            builder.OpenComponent<_ApprovedBy>(28);
            builder.AddComponentParameter(29, "TenantCode", TenantCode?.Trim());
            builder.AddComponentParameter(30, "DocumentReferenceID", _documentReferenceID);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (_isDocumentArchived)
        {
            builder.AddMarkupContent(31, "<div class=\"text-info\">You cannot accept this document because it is archived</div>");
        }
        else
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "mb-2");
            builder.OpenComponent<SfCheckBox<bool>>(34);
            builder.AddComponentParameter(35, "Checked", _userAgreedToTerms);
            builder.AddComponentParameter(36, "CheckedChanged", EventCallback.Factory.Create<bool>(this, (bool value) => _userAgreedToTerms = value));
            builder.AddComponentParameter(37, "CheckedExpression", (Expression<Func<bool>>)(() => _userAgreedToTerms));
            builder.AddAttribute(38, "ChildContent", (RenderFragment)(labelBuilder =>
                labelBuilder.AddContent(39, "I acknowledge by clicking Accept Document I agree that I have the authority to sign.")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "type", "submit");
            builder.AddAttribute(42, "disabled", !CanAcceptDocument);
            builder.AddAttribute(43, "class", "btn btn-primary");
            builder.AddContent(44, "Accept Document");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildVerificationCodeFormContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();

        builder.OpenElement(1, "p");
        builder.AddAttribute(2, "class", "mt-3 lead");
        if (_emailOfNewApprovalRequest == null)
        {
            builder.AddMarkupContent(3, "<span>Welcome! You will receive an email shortly with a verification code.</span>");
        }
        else
        {
            builder.OpenElement(4, "span");
            builder.AddContent(5, "New verification email sent to ");
            builder.OpenElement(6, "b");
            builder.AddContent(7, _emailOfNewApprovalRequest);
            builder.CloseElement();
            builder.AddContent(8, ".");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_emailOfNewApprovalRequest == null)
        {
            builder.OpenElement(9, "p");
            builder.AddMarkupContent(10, "If this is not you, but you have authority to sign the document click ");
            builder.OpenElement(11, "a");
            builder.AddAttribute(12, "href", "#");
            builder.AddEventPreventDefaultAttribute(13, "onclick", true);
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskUserDetails));
            builder.AddContent(15, "here");
            builder.CloseElement();
            builder.AddMarkupContent(16, ".");
            builder.CloseElement();

            builder.AddMarkupContent(17, "<p>Once you receive the verification code, please input it below and select Verify to view and approve your proposal.</p>");
            builder.AddMarkupContent(18, "<p>If you do not receive a verification email, please check your junk/spam folder.</p>");

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "d-flex mt-4");
            builder.AddAttribute(21, "style", "width: 300px");
            builder.OpenComponent<InputText>(22);
            builder.AddComponentParameter(23, "class", "me-2 mr-2 form-control");
            builder.AddComponentParameter(24, "maxlength", _verificationCodeSymbolsCount);
            builder.AddComponentParameter(25, "Value", _verificationCodeInputModel.Code);
            builder.AddComponentParameter(26, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _verificationCodeInputModel.Code = value));
            builder.AddComponentParameter(27, "ValueExpression", (Expression<Func<string>>)(() => _verificationCodeInputModel.Code));
            builder.CloseComponent();
            builder.AddMarkupContent(28, "<button type=\"submit\" class=\"btn btn-primary\">Verify</button>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(29, "p");
            builder.AddMarkupContent(30, "Please have ");
            builder.AddContent(31, _nameOfNewApprovalRequest);
            builder.AddMarkupContent(32, " check their email for a verification link for approval.");
            builder.CloseElement();
        }
    }
}
