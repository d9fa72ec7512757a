/*
 * Renders one button that, when clicked, lets the host cancel, then reads and checks the customer
 * list. If the document already has an open approval request, it asks the user to confirm. It then
 * stores the document content once as a PDF file and sends one approval e-mail per customer, each
 * carrying the stored file's URI. After the first render it checks the tenant code and, if the
 * host listens, reports whether an outstanding request exists. The flags _sendingRequest,
 * _isLoading and _errorMessage are shared by startup, the click handler and rendering, and
 * together decide when the button is disabled; every failure goes through HandleError.
 */
using TELTATRO.Common.Logging;
using TELTATRO.DocumentApprover.Core.Extensions;
using TELTATRO.DocumentApprover.Core.ReadModel;
using TELTATRO.DocumentApprover.Core.Services;
using TELTATRO.DocumentApprover.Core.TestSupport;
using TELTATRO.DocumentApprover.UI.Components.Internal;
using TELTATRO.DocumentApprover.UI.Components.Model;
using TELTATRO.DocumentApprover.UI.Components.Services;
using TELTATRO.Data.Core.Repositories;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NodaTime;
using Syncfusion.Blazor.Popups;
using TELTATRO.Common.OtherExtensions;
using TELTATRO.DocumentApprover.UI.Components.TestSupport;

namespace TELTATRO.DocumentApprover.UI.Components
{
    public class RequestApprovalButton : DocumentApproverComponentBase

    {
		#region Private/Internal fields, properties, inner classes
		
		/// <summary>
		/// We keep track of this to disable the button while we're sending the request.
		/// </summary>
		private bool _sendingRequest = false;
		
		/// <summary>
		/// If this is not null, something went wrong and we're not sharing the exception with the callback
		/// so we report here. 
		/// </summary>
		private string? _errorMessage = null;

		/// <summary>
		/// True until the button has finished its first render initialization.
		/// </summary>
		private bool _isLoading = true;

		/// <summary>
		/// True once HandleError has stored a message; that happens only when no OnError handler is
		/// attached.
		/// </summary>
		private bool HasError => _errorMessage != null;
		
		#endregion
		
		
		#region DI Properties/fields

		/// <summary>
		/// Shows the confirmation dialog used before a second request is sent.
		/// </summary>
		[Inject]
		private IDialogService DialogService { get; set; }

		/// <summary>
		/// Used only when the host has no OnError handler, so that errors are still recorded.
		/// </summary>
		[Inject]
		private IErrorLogger ErrorLogger { get; set; }
		
		/// <summary>
		/// Allows us to figure out if the document has any outstanding approval request.
		/// </summary>
		[Inject]
		private IEntityRepository<DocumentStatus, Guid> DocumentStatusRepository { get; set; }

		/// <summary>
		/// Supplies the document reference ID when none is given, and a fresh revision ID on every
		/// send; the string argument labels what each GUID is for.
		/// </summary>
		[Inject]
		private IGuidGenerator GuidGenerator { get; set; }
		
		/// <summary>
		/// Sends approval request email.
		/// </summary>
		[Inject]
		private IRequestApprover RequestApprover { get; set; }

		/// <summary>
		/// Stores the document bytes once per send; the returned URI is passed to every customer's
		/// e-mail.
		/// </summary>
		[Inject]
		private IApprovalRequestFileStorage ApprovalRequestFileStorage { get; set; }

		#endregion

		#region Parameters

		/// <summary>
		/// When null, no status lookup is done, so nothing counts as outstanding, and a new
		/// reference ID is generated at send time.
		/// </summary>
		[Parameter]
		public Guid? DocumentReferenceAggregateID { get; set; }
		
		[Parameter, EditorRequired]
		public string ApprovalRequestPageURL { get; set; }

		[Parameter, EditorRequired]
		public Func<ApprovalRequestPageInfo, string> ApprovalRequestEmailContentFunc { get; set; }

		/// <summary>
		/// The only parameter checked at startup; it is also passed to every e-mail call and to the
		/// error log metadata.
		/// </summary>
		[Parameter, EditorRequired]
		public string TenantCode { get; set; }

		/// <summary>
		/// We need this method to get the information we need from the host app. Since the data retrieved can potentially
		/// be asynchronous (for example, if customer information has to be obtained from an API service) and we do not want to
		/// stop the app until the data has been obtained, we'll have to let the caller handle the loading (with some spinner or other
		/// message) while waiting for the data to be retrieved. 
		/// </summary>
		[Parameter, EditorRequired]
		public Func<RequestApprovalCustomer[]> CustomersFunc { get; set; }

		[Parameter, EditorRequired]
		public string ApprovalRequestEmailSubject { get; set; }

		/// <summary>
		/// Approval request link and timestamp fields are in Utc. For users to read it, we have to convert it to
		/// a timezone. Here we tell the time zone that the timestamps should be converted to. 
		/// </summary>
		[Parameter, EditorRequired]
		public DateTimeZone ApprovalTimeZone { get; set; }
		
		/// <summary>
		/// Optional, but allow the user to specify the CSS class they might need to override.
		/// </summary>
		[Parameter]
		public string? CssClass { get; set; }

		/// <summary>
		/// Parameter to read the label of the button. 
		/// </summary>
		[Parameter]
		public string Text { get; set; } = "Request Approval";

		/// <summary>
		/// Need to create a document approval that can be retrieved later on as a file attachment
		/// and also to be displayed in the request approval document review page. 
		/// </summary>
		[Parameter, EditorRequired]
		public Func<Task<DocumentContent>> GetDocumentContentFunc { get; set; }

		[Parameter, EditorRequired]
		public string ExternalSystemRecordID { get; set; }

		[Parameter]
		public string? ExternalSystemRecordFriendlyID { get; set; }

		/// <summary>
		/// Required. User name of the staff member or system user that triggers the sending
		/// of the approval request to the customer. This is used in the audit log to report
		/// on who requested the customer's approval. 
		/// </summary>
		[Parameter, EditorRequired]
		public string ApprovalRequestInitiatorUsername { get; set; }

		/// <summary>
		/// Same with <see cref="ApprovalRequestInitiatorUsername"/>, display name of the staff member that
		/// initiated the approval request to be used in approval log. 
		/// </summary>
		[Parameter]
		public string? ApprovalRequestInitiatorName { get; set; }
		
		/// <summary>
		/// Same with <see cref="ApprovalRequestInitiatorUsername"/>, email address of the staff member that
		/// initiated the approval request to be used in approval log. 
		/// </summary>
		[Parameter]
		public string? ApprovalRequestInitiatorEmail { get; set; }

		/// <summary>
		/// Fired when the approval request has been sent to the customers. 
		/// </summary>
		[Parameter]
		public EventCallback<ApprovalRequestSentArgs> ApprovalRequestSent { get; set; }

		/// <summary>
		/// Fired BEFORE the button tries to retrieve the customer info and send an approval request. This is
		/// useful if you want to do stuff before sending approval request. You can cancel sending
		/// the request by setting Cancel property of ApprovalRequestBeforeSendArgs to true. 
		/// </summary>
		[Parameter]
		public EventCallback<ApprovalRequestBeforeSendArgs> ApprovalRequestBeforeSend { get; set; }

		/// <summary>
		/// Fired when the user hits the "Send Request" button, but the document already has waiting
		/// approval request and they click cancel on the confirmation dialog. 
		/// </summary>
		[Parameter]
		public EventCallback RequestApprovalResendCancelled { get; set; }
		
		/// <summary>
		/// When a handler is attached, exceptions go only to it: no inline message is shown,
		/// nothing is logged here, and the button is not disabled by the error.
		/// </summary>
		[Parameter]
		public EventCallback<Exception> OnError { get; set; }

		/// <summary>
		/// The constructor is internal, so hosts can read these args but only this assembly can
		/// create them.
		/// </summary>
		public sealed class ButtonInitializationSucceededArgs
		{
			public required StageOfReadinessToSendRequestType StageOfReadinessToSendRequest { get; init; }

			internal ButtonInitializationSucceededArgs()
			{
			}
		}

		public enum StageOfReadinessToSendRequestType
		{
			Ready = 1,
			HasOutstandingApprovalRequest = 2
		}
		#endregion
        #region Events
		/// <summary>
		/// The outstanding-request lookup at startup runs only if a handler is attached to this
		/// callback.
		/// </summary>
		[Parameter]
		public EventCallback<ButtonInitializationSucceededArgs> ButtonInitializationSucceeded { get; set; }
		/// <summary>
		/// Runs once, after the first render, when the button was drawn disabled with the loading
		/// text; the finally block clears _isLoading whether the checks passed or threw.
		/// </summary>
		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			if (!firstRender)
				return;
			try
			{
				ThrowIfAnyRequiredParameterIsMissing();
				if (ButtonInitializationSucceeded.HasDelegate)
				{
					var args = new ButtonInitializationSucceededArgs
					{
						StageOfReadinessToSendRequest =
							await TestIfDocumentHasOutstandingRequestApproval()
								? StageOfReadinessToSendRequestType.HasOutstandingApprovalRequest
								: StageOfReadinessToSendRequestType.Ready
					};
					await ButtonInitializationSucceeded.InvokeAsync(args);
				}
			}
			catch (Exception ex)
			{
				await HandleError(ex);
			}
			finally
			{
				_isLoading = false;
				await UpdateUI();
			}
		}
        #endregion

		#region Rendering

		/// <summary>
		/// Sequence numbers are fixed literals, so the optional error div always uses 8 to 10 and
		/// diffing stays stable whether or not it is present. The button is disabled while loading,
		/// while sending, or while an error is shown.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "button");
			builder.AddAttribute(1, "data-request-approval-btn");
			builder.AddAttribute(2, "type", "button");
			builder.AddAttribute(3, "class", CssClass);
			builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRequestApprovalClick));
			builder.AddAttribute(5, "disabled", _sendingRequest || HasError || _isLoading);
			builder.AddContent(6, Text);
			// Adds nothing once loading ends, so the label then shows only Text.
			builder.AddContent(7, _isLoading ? " | Loading..." : null);
			builder.CloseElement();
			if (HasError)
			{
				builder.OpenElement(8, "div");
				builder.AddAttribute(9, "class", "alert alert-danger");
				builder.AddContent(10, _errorMessage);
				builder.CloseElement();
			}
		}

		#endregion
        
		#region Private/Internal methods

		/// <summary>
		/// Only TenantCode is checked; an empty or whitespace value throws, and the button then
		/// stays disabled.
		/// </summary>
		private void ThrowIfAnyRequiredParameterIsMissing()
		{
			if (string.IsNullOrWhiteSpace(TenantCode))
				throw new ArgumentNullException(nameof(TenantCode));
		}

        /// <summary>
        /// The UI is updated before the send so the button is disabled during the whole request.
        /// The finally block re-enables it, although a stored error message keeps it disabled. The
        /// message is cleared only here at the start of a click.
        /// </summary>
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

		/// <summary>
		/// Returns true when nothing is outstanding. Otherwise it returns the user's dialog choice
		/// and raises RequestApprovalResendCancelled when the user declines.
		/// </summary>
		private async Task<bool> TestIfReadyToSendRequest()
		{
			var canSendRequest = true;

			if (await TestIfDocumentHasOutstandingRequestApproval())
			{
				canSendRequest = await AskUserToConfirmRequestApprovalResend();
				if (!canSendRequest)
				{
					await RequestApprovalResendCancelled.InvokeAsync();
				}
			}
			return canSendRequest;
		}

		/// <summary>
		/// Either hands the exception to OnError, or stores its message for display and logs it
		/// under the tenant code.
		/// </summary>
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
		
		/// <summary>
		/// Gets the document's Status entity and determines if the document is already approved or archived in case we need
		/// to know if sending the approval request is accidental. 
		/// </summary>
		private async Task<bool> TestIfDocumentHasOutstandingRequestApproval()
		{
			if (DocumentReferenceAggregateID.HasValue)
			{
				var documentStatus = await DocumentStatusRepository.GetByID(DocumentReferenceAggregateID.Value);
				// Outstanding means a status record exists that is neither approved nor archived.
				// For example, IsApproved false and IsArchived false gives true, and a missing
				// record gives false.
				return documentStatus != null && !documentStatus.IsApproved && !documentStatus.IsArchived;
			}
			return false;
		}

		/// <summary>
		/// True when the user chooses the primary Send Request button.
		/// </summary>
		private async Task<bool> AskUserToConfirmRequestApprovalResend()
		{
			return await DialogService.ConfirmAsync("The customer has an outstanding approval already. Are you sure you want to resend the approval request again?", "Confirmation", new DialogOptions()
			{
				PrimaryButtonOptions = new DialogButtonOptions()
				{
					Content = "Send Request"
				},
				CancelButtonOptions = new DialogButtonOptions()
				{
					Content = "Cancel"
				}
			});
		}

		/// <summary>
		/// The order matters. The host may cancel first, then customers are validated before the
		/// confirmation dialog, so bad customer data fails without prompting. Storage and e-mails
		/// run only after confirmation.
		/// </summary>
		private async Task SendApprovalRequest()
		{
			// We allow to cancel sending via ApprovalRequestBeforeSend event
			var approvalRequestBeforeSendArgs = new ApprovalRequestBeforeSendArgs();
			// With no handler attached this completes at once and Cancel stays false, so the send
			// goes ahead.
			await ApprovalRequestBeforeSend.InvokeAsync(approvalRequestBeforeSendArgs);
			if (!approvalRequestBeforeSendArgs.Cancel)
			{
				// Called synchronously; the host must already have the customer data ready.
				var customers = CustomersFunc.Invoke();
				ValidateCustomersAndThrowIfInvalid(customers);
				var canSendRequest = await TestIfReadyToSendRequest();
				
				if (canSendRequest)
				{
					// The revision ID is new on every send, so each send stores a separate file
					// under the same document reference.
					var documentReferenceID = this.DocumentReferenceAggregateID ?? GuidGenerator.NewGuid("doc ref ID");
					var documentRevisionID = GuidGenerator.NewGuid("doc revision ID");
					var documentContent = await GetDocumentContentFunc();
					
					// The file name is doc followed by the revision ID after RemoveDashes, with a
					// .pdf ending, whatever ContentType says.
					var fileName = "doc" + documentRevisionID.RemoveDashes() + ".pdf";
					var documentURI = await this.ApprovalRequestFileStorage.StoreFile(documentReferenceID, fileName, documentContent.Bytes);

					// E-mails are sent one at a time. If one throws, customers already reached
					// keep their e-mails, and ApprovalRequestSent is not raised.
					foreach (var customer in customers)
					{
						await RequestApprover.SendApprovalRequestEmail(TenantCode, documentReferenceID, documentRevisionID, ApprovalRequestPageURL, ApprovalRequestEmailSubject, customer.Email, null,
							ExternalSystemRecordID, customer.ID, customer.FriendlyID, ExternalSystemRecordFriendlyID, ApprovalRequestEmailContentFunc, documentURI,
							documentContent.ContentType, ApprovalTimeZone, ApprovalRequestInitiatorUsername, ApprovalRequestInitiatorName, ApprovalRequestInitiatorEmail);
					}
					// Notify consumer of the sent request
					await ApprovalRequestSent.InvokeAsync(new ApprovalRequestSentArgs(documentReferenceID));
				}
			}
		}

		/// <summary>
		/// A null or empty array fails. Then each customer needs an e-mail accepted by IsValidEmail
		/// and a non-blank ID and FriendlyID. The first failure throws and stops the send before
		/// anything is stored.
		/// </summary>
		private void ValidateCustomersAndThrowIfInvalid(RequestApprovalCustomer[] customers)
		{
			if (customers == null || customers.Length == 0)
				throw new ArgumentNullException(nameof(customers));
			foreach (var customer in customers)
			{
				if (!customer.Email.IsValidEmail())
					throw new ArgumentNullException(nameof(customer.Email));
				if (string.IsNullOrWhiteSpace(customer.ID))
					throw new ArgumentNullException(nameof(customer.ID));
				if (string.IsNullOrWhiteSpace(customer.FriendlyID))
					throw new ArgumentNullException(nameof(customer.FriendlyID));
			}
		}

		#endregion

    }
}
