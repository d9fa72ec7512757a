/*
 * Runs the secret-link document approval page from first render to approval. On first render it
 * checks the current URL. If the link names an older revision it reloads onto the document's
 * current revision; otherwise it sends a ViewDocument command for the customer whose hashed email
 * is in the link. Results come back later as pub-sub events (code sent, rejected, expired or
 * accepted, identity verified, document approved). Each handler acts only when the event's
 * DeviceID matches this tab's session-storage ID, and sets private flags that BuildRenderTree
 * reads to pick the verification form or the approval form. Code entry and approval also leave as
 * commands through the message dispatcher. Subscriptions are made once at initialization and
 * released in Dispose.
 */
using System.Linq.Expressions;
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.Common.Logging;
using TELTATRO.DataGenerator.Core.Generators;
using TELTATRO.DocumentApprover.Core.Domain.Commands;
using TELTATRO.DocumentApprover.Core.Domain.Model;
using TELTATRO.DocumentApprover.Core.Domain.Events;
using TELTATRO.DocumentApprover.Core.Repositories;
using TELTATRO.DocumentApprover.Core.Services;
using TELTATRO.DocumentApprover.UI.Components.Model;
using Blazored.SessionStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Html;
using NodaTime;
using TELTATRO.DocumentApprover.UI.Components.Internal;
using Syncfusion.Blazor.Buttons;

namespace TELTATRO.DocumentApprover.UI.Components
{
    /// <summary>
    /// The form model must derive from BasicDocumentApprovalFormModel, which supplies ApproverName,
    /// CustomerEmail and ParsePropertiesFromAdditionalDocumentInfo. It also needs a parameterless
    /// constructor, because the component builds fresh instances from stored document data.
    /// </summary>
    public class CustomizableDocumentApprovalForm<TDocumentApprovalFormModel> : 
        ComponentBase, IDisposable 
        where TDocumentApprovalFormModel : BasicDocumentApprovalFormModel, new()
    {
        #region Injections
        [Inject]
        private IDocumentReferenceRepository DocumentReferenceRepository { get; set; }

        [Inject]
        private ISecretApprovalRequestPageLinkBuilder SecretApprovalRequestPageLinkBuilder { get; set; }

        [Inject]
        private IApprovalRequestFileStorage ApprovalRequestFileStorage { get; set; }
        #endregion

        /// <summary>
        /// Commands and child components get this value trimmed through ?., so null stays null
        /// there. Repository lookups and log metadata get it exactly as given.
        /// </summary>
        [Parameter]
        [EditorRequired]
        public string TenantCode { get; set; }

        /// <summary>
        /// Starts true, so the first render shows only "Loading..." while the link is checked.
        /// OnAfterRenderAsync clears it in a finally block, so a failure also ends the loading
        /// state.
        /// </summary>
        private bool _isLoading = true;

        /// <summary>
        /// Set from the validated link. It is the aggregate ID of every command and the key of
        /// every repository lookup, so those only work after the first-render link check has filled
        /// it.
        /// </summary>
        private Guid _documentReferenceID;

        /// <summary>
        /// Per-tab ID read from session storage. Every event handler compares the event's DeviceID
        /// with it and ignores events raised for other tabs or visitors.
        /// </summary>
        private string _browserTabSessionID;

        /// <summary>
        /// Set once on first render. When it is false, BuildRenderTree stops after the error box
        /// and renders neither form nor dialog.
        /// </summary>
        private bool _isRequestApprovalURLCorrect;

        /// <summary>
        /// Replaced by a new instance built from the stored document, both when identity is
        /// verified and when approval is confirmed.
        /// </summary>
        private TDocumentApprovalFormModel _documentApprovalModel = new TDocumentApprovalFormModel();

        /// <summary>
        /// Bound to the verification form. Its Code is trimmed before it is sent with
        /// EnterVerificationCode.
        /// </summary>
        private readonly VerificationCodeInput _verificationCodeInputModel = new VerificationCodeInput();

        /// <summary>
        /// Set true only in HandleIdentityVerified. It switches rendering from the verification
        /// section to the approval section.
        /// </summary>
        private bool _isIdentityVerified;

        /// <summary>
        /// _codeRejected comes from the rejection event, and _newCodeRequired is copied from that
        /// event. Both are cleared when a new code is sent, and together they make up _tabLocked.
        /// </summary>
        private bool _codeRejected, _newCodeRequired;

        /// <summary>
        /// Shows the "Expired!" message, but only when no limit, lock or rejection message takes
        /// precedence.
        /// </summary>
        private bool _codeExpired;

        /// <summary>
        /// Stays false until a TriedToAccessDocumentWithoutVerification event for this tab arrives,
        /// so the code form stays hidden until then.
        /// </summary>
        private bool _showVerificationCodeForm;

        /// <summary>
        /// Copied from the access-attempt event. It hides the code form and shows the message that
        /// outranks every other verification message.
        /// </summary>
        private bool _verificationCodeLimitReached;

        /// <summary>
        /// Loaded from the document on verification and also set by the DocumentApproved event. It
        /// feeds CannotAcceptDocument and selects the approved-by display.
        /// </summary>
        private bool _isDocumentApproved;

        /// <summary>
        /// Loaded from the document on verification. It makes the form read-only and replaces the
        /// accept controls with an archived notice.
        /// </summary>
        private bool _isDocumentArchived;
        
        [Parameter, EditorRequired]
        public string VerificationCodeEmailSubject { get; set; }
        
        [Parameter, EditorRequired]
        public string DocumentApprovedEmailConfirmationSubject { get; set; }
        
        [Parameter, EditorRequired]
        public string DocumentApprovedEmailConfirmationContent { get; set; }
        
        /// <summary>
        /// Base page URL. It is used to build the link to the current revision and is passed to the
        /// forwarding dialog so that dialog can build its own links.
        /// </summary>
        [Parameter, EditorRequired]
        public string ApprovalRequestPageURL { get; set; }

        /// <summary>
        /// Invoked when the link fails validation, or when its hashed email matches no customer of
        /// the document.
        /// </summary>
        [Parameter]
        public EventCallback IncorrectRequestApprovalLink { get; set; }
        
        [Parameter]
        public HtmlString ToAcceptThisDocumentBlurb { get; set; }
        
        [Parameter]
        public HtmlString WhatToDoWithVerificationCodeEmailBlurb { get; set; }
        
        /// <summary>
        /// Awaited before the ApproveDocument command is sent, with the current model. Whatever the
        /// handler places in AdditionalDocumentApprovalParameters travels with the command. If the
        /// handler throws, the command is not sent and the error goes to HandleError.
        /// </summary>
        [Parameter]
        public EventCallback<RightBeforeDocumentApprovedArgs<TDocumentApprovalFormModel>> RightBeforeDocumentApproved { get; set; }

        /// <summary>
        /// Receives the model together with CannotAcceptDocument, so extra host fields can be made
        /// read-only once the document is approved or archived.
        /// </summary>
        [Parameter]
        public RenderFragment<(TDocumentApprovalFormModel,bool)> BelowMandatoryDocumentApprovalFormFields { get; set; }
        
        /// <summary>
        /// When true, each event handler writes a system log line carrying the event's DeviceID.
        /// </summary>
        [Parameter] 
        public bool IsDebugMode { get; set; }
        
        /// <summary>
        /// Passed unchanged on the ApproveDocument command.
        /// </summary>
        [Parameter]
        public Func<(string documentReferenceID, string customerEmail, ZonedDateTime date), string> CustomDocumentTimestampGeneratorFunc { get; set; }

        /// <summary>
        /// Sets the length of the generated code and the maxlength of the code input, so the two
        /// always agree.
        /// </summary>
        private const int _verificationCodeSymbolsCount = 6;
        
        /// <summary>
        /// When a delegate is set, errors go to the host instead of the inline alert.
        /// </summary>
        [Parameter]
        public EventCallback<Exception> OnError { get; set; }
        
        [Inject]
        private IPubSub PubSub { get; set; }
        
        [Inject]
        private ISessionStorageService SessionStorage { get; set; }
        
        [Inject]
        private IEventStore EventStore { get; set; }
        
        [Inject]
        private IEmailSender EmailSender { get; set; }

        [Inject]
        private IMessageDispatcher MessageDispatcher { get; set; }

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        [Inject] 
        private IPDFService PDFService { get; set; }


        [Inject]
        private IErrorLogger ErrorLogger { get; set; }

        /// <summary>
        /// Guards SubscribeToEvents, so a second call cannot register every handler twice.
        /// </summary>
        private bool _alreadySubscribedToEvents;

        /// <summary>
        /// Holds the subscription handles so Dispose can release each one. The handlers capture
        /// this component instance.
        /// </summary>
        private readonly List<IPubSubSubscription> _subscriptions = new List<IPubSubSubscription>();

        [Inject]
        private IHashService HashService { get; set; }

        /// <summary>
        /// The tab counts as locked only when a code was rejected and the rejection also demanded a
        /// new code. A later VerificationCodeSent event clears both flags and so unlocks it.
        /// </summary>
        private bool _tabLocked => _codeRejected && _newCodeRequired;

        private bool _userAgreedToTerms;
        /// <summary>
        /// The accept button depends only on the terms checkbox. Field validation happens
        /// separately, because EditForm calls SaveDocumentApproval only on a valid submit.
        /// </summary>
        private bool CanAcceptDocument => _userAgreedToTerms;
        /// <summary>
        /// Used to make the name field read-only and passed to the host fragment, so nothing can be
        /// edited on an approved or archived document.
        /// </summary>
        private bool CannotAcceptDocument => _isDocumentApproved || _isDocumentArchived;
        /// <summary>
        /// Filled by the reference capture in BuildRenderTree, and only after a render that passes
        /// the loading and link checks. AskUserDetails depends on it.
        /// </summary>
        private SendApprovalRequestToAnotherUserDialog _sendApprovalRequestToAnotherUserDialog;
        /// <summary>
        /// Once set by ApprovalRequestSentToAnotherUser, the verification text changes from the
        /// welcome and code input to a note naming the new recipient.
        /// </summary>
        private string _emailOfNewApprovalRequest;

        private string _nameOfNewApprovalRequest;

        /// <summary>
        /// Subscribing here, before any render, means handlers already exist when
        /// OnAfterRenderAsync sends the ViewDocument command that triggers the events.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            
            SubscribeToEvents();
        }
        
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // The link check runs after the first render because ViewDocument reads browser
            // session storage. Blazored.SessionStorage reaches that through JavaScript interop,
            // which is only available once the component has rendered.
            if (firstRender)
            {
                try
                {
                    Guid? urlDocumentRevisionID = null;
                    string hashedCustomerEmail;
                    // Parses the current URI. The outputs are the document reference ID, the
                    // revision ID the link was made for (which may be null) and the hashed
                    // customer email.
                    _isRequestApprovalURLCorrect =
                        SecretApprovalRequestPageLinkBuilder.TestIfLinkIsValid(NavigationManager.Uri, out var documentReferenceID,
                            out urlDocumentRevisionID, out hashedCustomerEmail);
                    if (_isRequestApprovalURLCorrect)
                    {
                        _documentReferenceID = documentReferenceID.Value;

                        var docReference = await GetCurrentDocumentReference();
                        
                        // For example, a link made for revision A while the document's current
                        // revision is B triggers a redirect. When the document has no current
                        // revision, the link's revision is ignored and the document is viewed
                        // directly.
                        if (docReference.CurrentDocumentRevisionID != null)
                        {
                            if (docReference.CurrentDocumentRevisionID != urlDocumentRevisionID)
                            {
                                // The redirect uses forceLoad, so the whole page reloads and a new
                                // component instance repeats this check against the corrected
                                // link.
                                await RedirectToCurrentDocumentRevision(docReference, hashedCustomerEmail);
                            }
                            else
                            {
                                await ViewDocument(docReference, hashedCustomerEmail);
                            }
                        }
                        else
                        {
                            await ViewDocument(docReference, hashedCustomerEmail);
                        }
                    }
                    else
                    {
                        // Nothing is viewed and no command is sent. The host decides how to
                        // respond to a bad link.
                        await IncorrectRequestApprovalLink.InvokeAsync();
                    }
                }
                catch (Exception e)
                {
                    await HandleError(e);
                }
                finally
                {
                    // OnAfterRenderAsync does not re-render by itself, so StateHasChanged is
                    // needed to replace the loading text with the chosen content.
                    _isLoading = false;
                    StateHasChanged();
                }
            }
        }

        private async Task ViewDocument(DocumentReference docReference, string hashedCustomerEmail)
        {
            // The tab ID must be known before the command is sent. The command carries it, and the
            // event handlers filter on it.
            _browserTabSessionID = await GetBrowserTabSessionID();
            
            var customer = docReference.GetCustomerByHashedCustomerEmail(HashService, hashedCustomerEmail);
            // A link whose hash matches no customer on the document is treated as an incorrect
            // link, and no command is sent.
            if (customer == null)
            {
                await IncorrectRequestApprovalLink.InvokeAsync();
                return;
            }
            
            await MessageDispatcher.SendCommand(new TELTATRO.DocumentApprover.Core.Domain.Commands.ViewDocument(PubSub, HashService, EmailSender, TenantCode, _browserTabSessionID, hashedCustomerEmail,
                WhatToDoWithVerificationCodeEmailBlurb, VerificationCodeEmailSubject)
            {
                ID = Guid.NewGuid(),
                AggregateID = _documentReferenceID,
                IdentityVerificationAlreadyCompleted = await TestIfUserAlreadyHasDocumentAccess(docReference.CurrentDocumentRevisionID),
                VerificationCodeOverride = new NumericStringGenerator(_verificationCodeSymbolsCount).GetNext()
            }, TenantCode?.Trim());
        }

        private async Task RedirectToCurrentDocumentRevision(DocumentReference docReference, string hashedCustomerEmail)
        {
            // The link builder needs the customer's plain email, so the customer record is looked
            // up from the hash before the link is rebuilt.
            var customer = docReference.GetCustomerByHashedCustomerEmail(HashService, hashedCustomerEmail);
            if (customer == null)
            {
                await IncorrectRequestApprovalLink.InvokeAsync();
                return;
            }

            var linkToCurrentDocRevision = SecretApprovalRequestPageLinkBuilder.BuildCompleteSecretLink(_documentReferenceID, docReference.CurrentDocumentRevisionID.Value,
                customer.CustomerEmail, ApprovalRequestPageURL);

            NavigationManager.NavigateTo(linkToCurrentDocRevision, forceLoad: true);
        }

        private void SubscribeToEvents()
        {
            if (!_alreadySubscribedToEvents)
            {
                _subscriptions.AddRange(new List<IPubSubSubscription>()
                {
                    PubSub.Subscribe<IdentityVerified>(HandleIdentityVerified),
                    PubSub.Subscribe<DocumentApproved>(HandleDocumentApproved), 
                    PubSub.Subscribe<VerificationCodeAccepted>(HandleVerificationCodeAccepted),
                    PubSub.Subscribe<VerificationCodeSent>(HandleVerificationCodeSent),
                    PubSub.Subscribe<VerificationCodeRejected>(HandleVerificationCodeRejected),
                    PubSub.Subscribe<VerificationCodeExpired>(HandleVerificationCodeExpired),
                    PubSub.Subscribe<TriedToAccessDocumentWithoutVerification>(HandleTriedToAccessDocumentWithoutVerification)
                });
                
                _alreadySubscribedToEvents = true;
            }
        }

        private async Task HandleIdentityVerified(IdentityVerified e)
        {
            // InvokeAsync runs the handler on the component's dispatcher, because pub-sub
            // callbacks may arrive outside Blazor's rendering context.
            await InvokeAsync(async () =>
            {
                try
                {
                    if (e.DeviceID == _browserTabSessionID)
                    {
                        // The document is reloaded here so the approved and archived flags reflect
                        // the state at verification time rather than at page load.
                        var doc = await GetCurrentDocumentReference();

                        _isDocumentApproved = doc.IsApproved;
                        _isDocumentArchived = doc.IsArchived;
                        
                        _documentApprovalModel = GetApprovalModelFromDocumentReference(doc);
                        
                        // Only this handler fills the ID that the DocumentViewer receives, so the
                        // viewer gets the real document ID only once identity has been verified.
                        _documentReferenceIDToDisplay = this._documentReferenceID;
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

        /// <summary>
        /// Rebuilds the form model from stored data. The name comes from the approver record and
        /// the email from the customer record, both matched by the hashed email in the current URI,
        /// and either is null when nothing matches. Host-specific fields are then parsed from
        /// AdditionalInfo.
        /// </summary>
        private TDocumentApprovalFormModel GetApprovalModelFromDocumentReference(DocumentReference doc)
        {
            var hashedCustomerEmail = SecretApprovalRequestPageLinkBuilder.GetHashedCustomerEmailFromLink(NavigationManager.Uri);
            var customer = doc.GetCustomerByHashedCustomerEmail(HashService, hashedCustomerEmail);
            var approver = doc.GetApproverByHashedCustomerEmail(HashService, hashedCustomerEmail);

            var model = new TDocumentApprovalFormModel()
            {
                ApproverName = approver?.Name,
                CustomerEmail = customer?.CustomerEmail
            };

            model.ParsePropertiesFromAdditionalDocumentInfo(doc.AdditionalInfo);

            return model;
        }

        private async Task HandleVerificationCodeSent(VerificationCodeSent e) =>
            await InvokeAsync(async () =>
            {
                try
                {
                    if (IsDebugMode)
                    {
                        ErrorLogger.AddToSystemLog(
                            $"{nameof(HandleVerificationCodeSent)}: DeviceID: {e.DeviceID}, Sender Response Message: {e.SenderResponseMessage}",
                            LogMetaData.Create(TenantCode, e.AggregateID, new[] { e.DeviceID }));
                    }

                    // A new code for this tab clears both rejection flags, which lifts any lock
                    // and lets the code form show again.
                    if (e.DeviceID == _browserTabSessionID)
                    {
                        _codeRejected = false;
                        _newCodeRequired = false;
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

        private async Task HandleVerificationCodeAccepted(VerificationCodeAccepted e) =>
            await InvokeAsync(async () =>
            {
                try
                {
                    if (IsDebugMode)
                    {
                        ErrorLogger.AddToSystemLog("HandleVerificationCodeAccepted: DeviceID: " + e.DeviceID,
                            LogMetaData.Create(TenantCode, e.AggregateID, new[] { e.DeviceID }));
                    }
                    
                    if (e.DeviceID == _browserTabSessionID)
                    {
                        // Stores proof of verification so TestIfUserAlreadyHasDocumentAccess can
                        // recognise this tab on a later view.
                        await RememberSucceededIdentityVerification(e.DocumentRevisionID);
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
        
        /// <summary>
        /// Writes the hash of "DocAccess" + tab ID + revision ID under a key that includes the tab
        /// ID. For example, verifying in tab t1 on revision r1 stores the hash of "DocAccesst1r1".
        /// After a redirect to revision r2, the check string becomes "DocAccesst1r2" and no longer
        /// matches, so the customer must verify again.
        /// </summary>
        private async Task RememberSucceededIdentityVerification(Guid? documentRevisionID)
        {
            await SessionStorage.SetItemAsync("DocAccess" + _browserTabSessionID, HashService.GetStringHash($"DocAccess{_browserTabSessionID}{documentRevisionID}"));
        }

        /// <summary>
        /// Session storage belongs to one browser tab, so each tab gets its own ID. That ID is
        /// created on first use and kept across reloads and redirects within the tab.
        /// </summary>
        private async Task<string> GetBrowserTabSessionID()
        {
            var containsKey = await SessionStorage.ContainKeyAsync("DocApprovalSessionID");
            if (!containsKey)
            {
                await SessionStorage.SetItemAsync("DocApprovalSessionID", Guid.NewGuid().ToString());
            }

            return await SessionStorage.GetItemAsync<string>("DocApprovalSessionID");
        }

        public async Task HandleVerificationCodeRejected(VerificationCodeRejected e) =>
            await InvokeAsync(async () =>
            {
                try
                {
                    if (IsDebugMode)
                    {
                        ErrorLogger.AddToSystemLog("HandleVerificationCodeRejected: DeviceID: " + e.DeviceID,
                            LogMetaData.Create(TenantCode, e.AggregateID, new[] { e.DeviceID }));
                    }

                    if (e.DeviceID == _browserTabSessionID)
                    {
                        _codeRejected = true;

                        // The event decides the outcome. When NewCodeRequired is false the
                        // customer only sees "Rejected!" and may try again; when it is true the
                        // tab locks until a new code is sent.
                        _newCodeRequired = e.NewCodeRequired;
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

        public async Task HandleTriedToAccessDocumentWithoutVerification(TriedToAccessDocumentWithoutVerification e) =>
            await InvokeAsync(() =>
            {
                if (IsDebugMode)
                {
                    ErrorLogger.AddToSystemLog(
                        "HandleTriedToAccessDocumentWithoutVerification: DeviceID: " + e.DeviceID,
                        LogMetaData.Create(TenantCode, e.AggregateID, new[] { e.DeviceID }));
                }

                if (e.DeviceID == _browserTabSessionID)
                {
                    _showVerificationCodeForm = true;
                    // When the event reports that the code limit is reached, the form flag is set
                    // but BuildVerificationSection still hides the form and shows the limit
                    // message instead.
                    _verificationCodeLimitReached = e.VerificationCodeLimitReached;
                }

                StateHasChanged();
            });

        public async Task HandleVerificationCodeExpired(VerificationCodeExpired e) =>
            await InvokeAsync(async () =>
            {
                try
                {
                    if (IsDebugMode)
                    {
                        ErrorLogger.AddToSystemLog("HandleVerificationCodeExpired: DeviceID: " + e.DeviceID,
                            LogMetaData.Create(TenantCode, e.AggregateID, new[] { e.DeviceID }));
                    }

                    if (e.DeviceID == _browserTabSessionID)
                    {
                        _codeExpired = true;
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

        /// <summary>
        /// Called only on a valid submit of the code form. The trimmed code, tab ID and hashed
        /// email go out as a command, and the result comes back as an accepted, rejected or expired
        /// event rather than as a return value.
        /// </summary>
        private async Task OnVerifyCodeClick()
        {
            try
            {
                var hashedCustomerEmail = SecretApprovalRequestPageLinkBuilder.GetHashedCustomerEmailFromLink(NavigationManager.Uri);
                await MessageDispatcher.SendCommand(
                    new TELTATRO.DocumentApprover.Core.Domain.Commands.EnterVerificationCode(HashService, PubSub, _verificationCodeInputModel.Code.Trim(),
                        _browserTabSessionID, hashedCustomerEmail)
                    {
                        ID = Guid.NewGuid(),
                        AggregateID = _documentReferenceID
                    }, TenantCode?.Trim());
            }
            catch (Exception e)
            {
                await HandleError(e);
            }
        }

        /// <summary>
        /// Runs on a valid submit of the approval form. The host callback goes first so it can add
        /// parameters or stop approval by throwing. The approver name is trimmed, and confirmation
        /// of the approval arrives later through HandleDocumentApproved.
        /// </summary>
        private async Task SaveDocumentApproval()
        {
            try
            {
                var args = new RightBeforeDocumentApprovedArgs<TDocumentApprovalFormModel>(_documentApprovalModel);
                await RightBeforeDocumentApproved.InvokeAsync(args);
                
                var hashedCustomerEmail =
                    SecretApprovalRequestPageLinkBuilder.GetHashedCustomerEmailFromLink(NavigationManager.Uri);

                await MessageDispatcher.SendCommand(new TELTATRO.DocumentApprover.Core.Domain.Commands.ApproveDocument(EmailSender, PubSub, HashService, PDFService, TenantCode?.Trim(), _browserTabSessionID, hashedCustomerEmail, _documentApprovalModel.ApproverName.Trim(), 
                                              DocumentApprovedEmailConfirmationSubject, 
                                              DocumentApprovedEmailConfirmationContent,
                                              args.AdditionalDocumentApprovalParameters)
                {
                    ID = Guid.NewGuid(),
                    AggregateID = _documentReferenceID,
                    CustomDocumentTimestampGeneratorFunc = CustomDocumentTimestampGeneratorFunc,
                    ApprovalRequestFileStorage = ApprovalRequestFileStorage
                }, TenantCode?.Trim());
            }
            catch (Exception e)
            {
                await HandleError(e);
            }
        }

        /// <summary>
        /// Rebuilds the same string that RememberSucceededIdentityVerification hashed and checks
        /// the stored hash against it. A null revision ID interpolates as empty text, so the string
        /// stays stable for documents without revisions.
        /// </summary>
        private async Task<bool> TestIfUserAlreadyHasDocumentAccess(Guid? documentRevisionID)
        {
            var hash = await SessionStorage.GetItemAsync<string>("DocAccess" + _browserTabSessionID);

            return HashService.CheckStringHashIsValid($"DocAccess{_browserTabSessionID}{documentRevisionID}", hash);
        }

        public async Task HandleDocumentApproved(DocumentApproved e) =>
            await InvokeAsync(async () =>
            {
                try
                {
                    if (IsDebugMode)
                    {
                        ErrorLogger.AddToSystemLog(
                            $"{nameof(HandleDocumentApproved)}: DeviceID: {e.DeviceID}, Approver: {e.ApproverName}, Sender Response Message: {e.SenderResponseMessage}",
                            LogMetaData.Create(TenantCode, e.AggregateID, new[] { e.DeviceID }));
                    }

                    // Only this tab's approval updates the view. The model is rebuilt from the
                    // stored document, so the form shows the approver name as it was recorded.
                    if (e.DeviceID == _browserTabSessionID)
                    {
                        var doc = await GetCurrentDocumentReference();
                        _isDocumentApproved = true;
                        _documentApprovalModel = GetApprovalModelFromDocumentReference(doc);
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

        /// <summary>
        /// Opens the forwarding dialog with the current customer's plain email. The dialog
        /// reference was captured during rendering, and the result comes back through
        /// ApprovalRequestSentToAnotherUser.
        /// </summary>
        private async Task AskUserDetails()
        {
            var hashedCustomerEmail =
                SecretApprovalRequestPageLinkBuilder.GetHashedCustomerEmailFromLink(NavigationManager.Uri);

            var docRef = await GetCurrentDocumentReference();
            var customer = docRef.GetCustomerByHashedCustomerEmail(HashService, hashedCustomerEmail);
            if (customer == null)
            {
                await IncorrectRequestApprovalLink.InvokeAsync();
                return;
            }

            await _sendApprovalRequestToAnotherUserDialog.ShowDialog(_documentReferenceID, customer.CustomerEmail, "The link for approval");
        }

        public void Dispose()
        {
            // Releases every subscription, so pub-sub no longer calls handlers on this component
            // after it is disposed.
            _subscriptions.ForEach(q => q.Unsubscribe());
        }
        
        private async Task<DocumentReference> GetCurrentDocumentReference(CancellationToken cancellation = default)
        {
            // A missing document becomes an exception, so every caller's catch block routes it to
            // HandleError instead of working with null.
            return (await DocumentReferenceRepository.GetDocument(TenantCode, _documentReferenceID, cancellation))
                   ?? throw new Exception($"Unable to get document with reference ID {_documentReferenceID}");
        }

        private async Task ApprovalRequestSentToAnotherUser(SendApprovalRequestToAnotherUserDialog.ApprovalRequestSentModel approvalRequestSentModel)
        {
            try
            {
                // Navigates with forceLoad false and replace true. The current history entry is
                // replaced without a page reload, so this component keeps the new recipient's name
                // and email stored just below.
                NavigationManager.NavigateTo(approvalRequestSentModel.ApprovalRequestURL, false, true);
 
                _emailOfNewApprovalRequest = approvalRequestSentModel.CustomerEmail;
                _nameOfNewApprovalRequest = approvalRequestSentModel.CustomerName;
            }
            catch (Exception e)
            {
                await HandleError(e);
            }
            finally
            {
                StateHasChanged();
            }
        }

        private async Task HandleSendApprovalToAnotherUserError(Exception ex)
        {
            // Dialog errors always go to the host callback; unlike HandleError, there is no inline
            // fallback.
            await OnError.InvokeAsync(ex);
        }

        private string _errorMessage;
        private Guid _documentReferenceIDToDisplay;

        private async Task HandleError(Exception ex)
        {
            if (OnError.HasDelegate)
            {
                await OnError.InvokeAsync(ex);
            }
            else
            {
                // Without a host handler, the message is shown in the alert at the top of the
                // page, and the rest of the page still renders below it.
                _errorMessage = ex.Message;
                StateHasChanged();
            }
        }

        private async Task OnDocumentViewerError(Exception ex)
        {
            await HandleError(ex);
        }

        /// <summary>
        /// Sequence numbers are fixed constants, and each build method uses its own range, so
        /// Blazor's diffing can match frames across renders. Order of checks: loading ends the
        /// render, an error adds an alert, a bad link ends the render, then the verified or
        /// unverified section is drawn, followed always by the dialog.
        /// </summary>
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
            {
                return;
            }

            if (_isIdentityVerified)
            {
                BuildApprovalSection(builder);
            }
            else
            {
                BuildVerificationSection(builder);
            }

            // The dialog is rendered in both states, so the "click here" link in the verification
            // text has a reference to open.
            builder.OpenComponent<SendApprovalRequestToAnotherUserDialog>(112);
            builder.AddComponentParameter(113, "OnError", EventCallback.Factory.Create<Exception>(this, HandleSendApprovalToAnotherUserError));
            builder.AddComponentParameter(114, "TenantCode", TenantCode?.Trim());
            builder.AddComponentParameter(115, "ApprovalRequestSent",
                EventCallback.Factory.Create<SendApprovalRequestToAnotherUserDialog.ApprovalRequestSentModel>(this, ApprovalRequestSentToAnotherUser));
            builder.AddComponentParameter(116, "ApprovalRequestPageURL", ApprovalRequestPageURL);
            builder.AddComponentReferenceCapture(117, dialog => _sendApprovalRequestToAnotherUserDialog = (SendApprovalRequestToAnotherUserDialog)dialog);
            builder.CloseComponent();
        }

        private void BuildApprovalSection(RenderTreeBuilder builder)
        {
            if (ToAcceptThisDocumentBlurb != null)
            {
                builder.OpenElement(6, "p");
                builder.AddAttribute(7, "class", "mt-2");
                builder.AddContent(8, ToAcceptThisDocumentBlurb);
                builder.CloseElement();
            }

            builder.OpenComponent<EditForm>(9);
            builder.AddComponentParameter(10, "Model", _documentApprovalModel);
            builder.AddComponentParameter(11, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveDocumentApproval));
            // The child content ignores the EditContext and returns the method group, so the form
            // body is built by BuildApprovalFormContent.
            builder.AddAttribute(12, "ChildContent", (RenderFragment<EditContext>)(context => BuildApprovalFormContent));
            builder.CloseComponent();

            builder.OpenComponent<DocumentViewer>(64);
            builder.AddComponentParameter(65, "OnError", EventCallback.Factory.Create<Exception>(this, OnDocumentViewerError));
            builder.AddComponentParameter(66, "DocumentReferenceID", _documentReferenceIDToDisplay);
            builder.AddComponentParameter(67, "TenantCode", TenantCode?.Trim());
            builder.CloseComponent();
        }

        private void BuildApprovalFormContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DataAnnotationsValidator>(13);
            builder.CloseComponent();
            builder.OpenComponent<ValidationSummary>(15);
            builder.CloseComponent();

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "mb-3 p-3 border");

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "style", "max-width: 600px");

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "mb-3");
            builder.AddMarkupContent(23, "<label>Name</label>");
            builder.OpenComponent<InputText>(24);
            builder.AddComponentParameter(25, "class", "form-control");
            // The name is editable only while the document is neither approved nor archived.
            builder.AddComponentParameter(26, "readonly", CannotAcceptDocument);
            builder.AddComponentParameter(27, "Value", _documentApprovalModel.ApproverName);
            builder.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _documentApprovalModel.ApproverName = value));
            builder.AddComponentParameter(29, "ValueExpression", (Expression<Func<string>>)(() => _documentApprovalModel.ApproverName));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "mb-3");
            builder.AddMarkupContent(33, "<label>Email</label>");
            builder.OpenComponent<InputText>(34);
            builder.AddComponentParameter(35, "class", "form-control");
            // The email always comes from the document's customer record and is always read-only.
            builder.AddComponentParameter(36, "readonly", true);
            builder.AddComponentParameter(37, "Value", _documentApprovalModel.CustomerEmail);
            builder.AddComponentParameter(38, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _documentApprovalModel.CustomerEmail = value));
            builder.AddComponentParameter(39, "ValueExpression", (Expression<Func<string>>)(() => _documentApprovalModel.CustomerEmail));
            builder.CloseComponent();
            builder.CloseElement();

            if (BelowMandatoryDocumentApprovalFormFields != null)
            {
                builder.AddContent(40, BelowMandatoryDocumentApprovalFormFields((_documentApprovalModel, CannotAcceptDocument)));
            }

            builder.CloseElement();

            builder.OpenElement(42, "div");
            // Precedence: an approved document shows who approved it, an archived one shows a
            // notice, and only otherwise are the checkbox and accept button rendered.
            if (_isDocumentApproved)
            {
                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "text-success");
                builder.OpenComponent<_ApprovedBy>(45);
                builder.AddComponentParameter(46, "TenantCode", TenantCode?.Trim());
                builder.AddComponentParameter(47, "DocumentReferenceID", _documentReferenceID);
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if (_isDocumentArchived)
            {
                builder.AddMarkupContent(48, "<div class=\"text-info\">You cannot accept this document because it is archived</div>");
            }
            else
            {
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "mb-2");
                builder.OpenComponent<SfCheckBox<bool>>(51);
                builder.AddComponentParameter(52, "Checked", _userAgreedToTerms);
                builder.AddComponentParameter(53, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => _userAgreedToTerms = value));
                builder.AddComponentParameter(54, "CheckedExpression", (Expression<Func<bool>>)(() => _userAgreedToTerms));
                builder.AddAttribute(55, "ChildContent", (RenderFragment)(checkBoxBuilder =>
                    checkBoxBuilder.AddContent(56, "I acknowledge by clicking Accept Document I agree that I have the authority to sign.")));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(58, "button");
                builder.AddAttribute(59, "type", "submit");
                // Stays disabled until the terms box is ticked. Submitting then runs
                // data-annotation validation before SaveDocumentApproval.
                builder.AddAttribute(60, "disabled", !CanAcceptDocument);
                builder.AddAttribute(61, "class", "btn btn-primary");
                builder.AddContent(62, "Accept Document");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        private void BuildVerificationSection(RenderTreeBuilder builder)
        {
            // At most one message shows, in this priority: code limit, lock, rejection, expiry.
            if (_verificationCodeLimitReached)
            {
                builder.AddMarkupContent(68, "<p id=\"too-many-verification-codes\" role=\"alert\" class=\"alert alert-warning\">Too many verification codes were requested. Reload this page in an hour to request a new one.</p>");
            }
            else if (_tabLocked)
            {
                builder.AddMarkupContent(69, "<p id=\"too-many-incorrect-codes\" role=\"alert\" class=\"alert alert-warning\">Too many incorrect codes. Reload this page to request a new code.</p>");
            }
            else if (_codeRejected)
            {
                builder.AddMarkupContent(70, "<p id=\"code-rejected\" role=\"alert\" class=\"alert alert-warning\">Rejected!</p>");
            }
            else if (_codeExpired)
            {
                builder.AddMarkupContent(71, "<p id=\"code-expired\" role=\"alert\" class=\"alert alert-warning\">Expired!</p>");
            }

            // The form needs an access attempt for this tab, and is held back while the limit is
            // reached or the tab is locked.
            if (_showVerificationCodeForm && !_verificationCodeLimitReached && !_tabLocked)
            {
                builder.OpenComponent<EditForm>(72);
                builder.AddComponentParameter(73, "Model", _verificationCodeInputModel);
                builder.AddComponentParameter(74, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnVerifyCodeClick));
                builder.AddAttribute(75, "ChildContent", (RenderFragment<EditContext>)(context => BuildVerificationFormContent));
                builder.CloseComponent();
            }
        }

        private void BuildVerificationFormContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DataAnnotationsValidator>(76);
            builder.CloseComponent();

            builder.OpenElement(78, "p");
            builder.AddAttribute(79, "class", "mt-3 lead");
            // After the request is forwarded, the welcome text is replaced by a note naming the
            // new recipient's email.
            if (_emailOfNewApprovalRequest == null)
            {
                builder.AddMarkupContent(80, "<span>Welcome! You will receive an email shortly with a verification code.</span>");
            }
            else
            {
                builder.OpenElement(81, "span");
                builder.AddContent(82, "New verification email sent to ");
                builder.OpenElement(83, "b");
                builder.AddContent(84, _emailOfNewApprovalRequest);
                builder.CloseElement();
                builder.AddContent(85, ".");
                builder.CloseElement();
            }
            builder.CloseElement();

            if (_emailOfNewApprovalRequest == null)
            {
                builder.OpenElement(86, "p");
                builder.AddMarkupContent(87, "If this is not you, but you have authority to sign the document click ");
                builder.OpenElement(88, "a");
                builder.AddAttribute(89, "href", "#");
                // Default navigation is suppressed, so the "#" link opens the dialog without
                // changing the URL.
                builder.AddEventPreventDefaultAttribute(90, "onclick", true);
                builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskUserDetails));
                builder.AddContent(92, "here");
                builder.CloseElement();
                builder.AddMarkupContent(93, ".");
                builder.CloseElement();

                builder.AddMarkupContent(95, "<p>Once you receive the verification code, please input it below and select Verify to view and approve your proposal.</p>");
                builder.AddMarkupContent(96, "<p>If you do not receive a verification email, please check your junk/spam folder.</p>");

                builder.OpenElement(97, "div");
                builder.AddAttribute(98, "class", "d-flex mt-4");
                builder.AddAttribute(99, "style", "width: 300px");
                builder.OpenComponent<InputText>(100);
                builder.AddComponentParameter(101, "class", "me-2 mr-2 form-control");
                // Limits typing to the code length. The value is still trimmed before it is sent.
                builder.AddComponentParameter(102, "maxlength", _verificationCodeSymbolsCount);
                builder.AddComponentParameter(103, "Value", _verificationCodeInputModel.Code);
                builder.AddComponentParameter(104, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _verificationCodeInputModel.Code = value));
                builder.AddComponentParameter(105, "ValueExpression", (Expression<Func<string>>)(() => _verificationCodeInputModel.Code));
                builder.CloseComponent();
                builder.AddMarkupContent(107, "<button type=\"submit\" class=\"btn btn-primary\">Verify</button>");
                builder.CloseElement();
            }
            else
            {
                // Shown once the request has been forwarded. The code input is gone because this
                // visitor is no longer the one expected to verify.
                builder.OpenElement(108, "p");
                builder.AddMarkupContent(109, "Please have ");
                builder.AddContent(110, _nameOfNewApprovalRequest);
                builder.AddMarkupContent(111, " check their email for a verification link for approval.");
                builder.CloseElement();
            }
        }
    }
}
