/*
 * Collects a name and e-mail address in a modal dialog and forwards a document's approval request
 * to that person. A caller first calls ShowDialog, which resets the form and stores the document
 * ID, the previous customer's e-mail and the e-mail subject in fields. A valid submit then loads
 * the document reference to get its current revision, forwards the request with an HTML link as
 * the e-mail body, raises ApprovalRequestSent with the returned URL and hides the dialog. A
 * too-many-forwards failure found anywhere in the exception chain is shown inside the form, and
 * any other failure goes to OnError.
 */
using TELTATRO.DocumentApprover.Core.Domain.Model;
using TELTATRO.DocumentApprover.Core.Repositories;
using TELTATRO.DocumentApprover.UI.Components.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace TELTATRO.DocumentApprover.UI.Components;

public class SendApprovalRequestToAnotherUserDialog : ComponentBase
{
	/// <summary>
	/// Set by the reference capture when the component renders, so ShowDialog only works after the
	/// first render; before that the call throws and the exception goes to OnError.
	/// </summary>
	private Syncfusion.Blazor.Popups.SfDialog _userDetailsDialog;

	/// <summary>
	/// Set by ShowDialog and read at submit time to look up the document reference.
	/// </summary>
	private Guid _documentReferenceID;

	private string? _approvalRequestEmailSubject;

	/// <summary>
	/// While true, the Confirm button is disabled and "Please wait" is shown, which stops a second
	/// click from starting a second forward.
	/// </summary>
	private bool _isSubmitInProgress;

	private string? _previousCustomerEmail;

	/// <summary>
	/// Shown as a warning alert in the form while non-null; cleared on every ShowDialog and every
	/// submit.
	/// </summary>
	private string? _tooManyForwardsMessage;

	[Inject]
	private IRequestApprover RequestApprover { get; set; }

	[Inject]
	private IDocumentReferenceRepository DocumentReferenceRepository { get; set; }

	[Parameter]
	[EditorRequired]
	public string TenantCode { get; set; }

	[Parameter]
	[EditorRequired]
	public string ApprovalRequestPageURL { get; set; }

	[Parameter]
	public EventCallback<ApprovalRequestSentModel> ApprovalRequestSent { get; set; }

	[Parameter]
	public EventCallback<Exception> OnError { get; set; }

	/// <summary>
	/// Replaced with a new instance on each ShowDialog so earlier input doesn't reappear; the
	/// EditForm binds to whichever instance is current at render.
	/// </summary>
	private UserInfo _userInfoModel = new UserInfo();

	/// <summary>
	/// Unique per component instance, so label "for" and input "id" pairs stay distinct when
	/// several dialogs render on one page.
	/// </summary>
	private Guid _formID = Guid.NewGuid();

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<Syncfusion.Blazor.Popups.SfDialog>(0);
		builder.AddComponentParameter(1, "IsModal", true);
		// Starts hidden; only ShowAsync in ShowDialog makes it visible.
		builder.AddComponentParameter(2, "Visible", false);
		builder.AddComponentParameter(3, "ShowCloseIcon", true);
		builder.AddComponentParameter(4, "Width", "500");
		builder.AddComponentParameter(5, "Header", "Please provide your information");
		builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(dialogBuilder =>
		{
			dialogBuilder.OpenComponent<Syncfusion.Blazor.Popups.DialogEvents>(7);
			dialogBuilder.AddComponentParameter(8, "OnOpen", EventCallback.Factory.Create<Syncfusion.Blazor.Popups.BeforeOpenEventArgs>(this, OnOpen));
			dialogBuilder.CloseComponent();
			dialogBuilder.AddMarkupContent(9, "\n    ");
			dialogBuilder.OpenComponent<Syncfusion.Blazor.Popups.DialogTemplates>(10);
			dialogBuilder.AddComponentParameter(11, "Content", (RenderFragment)(contentBuilder =>
			{
				contentBuilder.OpenElement(12, "div");
				contentBuilder.AddAttribute(13, "class", "p-2");
				contentBuilder.OpenComponent<EditForm>(14);
				contentBuilder.AddComponentParameter(15, "Model", _userInfoModel);
				// Runs only after the DataAnnotationsValidator passes, so a name is required and
				// the e-mail must be present and pass the EmailAddress attribute.
				contentBuilder.AddComponentParameter(16, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SendApprovalRequestToAnotherUser));
				contentBuilder.AddComponentParameter(17, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder => BuildUserInfoForm(formBuilder)));
				contentBuilder.CloseComponent();
				contentBuilder.CloseElement();
			}));
			dialogBuilder.CloseComponent();
		}));
		builder.AddComponentReferenceCapture(58, value => _userDetailsDialog = (Syncfusion.Blazor.Popups.SfDialog)value);
		builder.CloseComponent();
	}

	private void BuildUserInfoForm(RenderTreeBuilder builder)
	{
		builder.OpenComponent<DataAnnotationsValidator>(18);
		builder.CloseComponent();
		builder.AddMarkupContent(19, "\n\n                    ");

		builder.OpenElement(20, "div");
		builder.AddAttribute(21, "class", "mb-3");
		builder.OpenElement(22, "label");
		builder.AddAttribute(23, "for", "name" + _formID.ToString());
		builder.AddContent(24, "Name");
		builder.CloseElement();
		builder.AddMarkupContent(25, "\n                        ");
		builder.OpenComponent<InputText>(26);
		builder.AddComponentParameter(27, "id", "name" + _formID.ToString());
		builder.AddComponentParameter(28, "class", "form-control");
		builder.AddComponentParameter(29, "Value", _userInfoModel.CustomerName);
		builder.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _userInfoModel.CustomerName = value; }));
		builder.AddComponentParameter(31, "ValueExpression", (Expression<Func<string>>)(() => _userInfoModel.CustomerName));
		builder.CloseComponent();
		builder.CloseElement();
		builder.AddMarkupContent(32, "\n\n                    ");

		builder.OpenElement(33, "div");
		builder.AddAttribute(34, "class", "mb-3");
		builder.OpenElement(35, "label");
		builder.AddAttribute(36, "for", "email" + _formID.ToString());
		builder.AddContent(37, "Email");
		builder.CloseElement();
		builder.AddMarkupContent(38, "\n                        ");
		builder.OpenComponent<InputText>(39);
		builder.AddComponentParameter(40, "id", "email" + _formID.ToString());
		builder.AddComponentParameter(41, "class", "form-control");
		builder.AddComponentParameter(42, "Value", _userInfoModel.CustomerEmail);
		builder.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _userInfoModel.CustomerEmail = value; }));
		builder.AddComponentParameter(44, "ValueExpression", (Expression<Func<string>>)(() => _userInfoModel.CustomerEmail));
		builder.CloseComponent();
		builder.CloseElement();

		if (_tooManyForwardsMessage != null)
		{
			builder.OpenElement(45, "p");
			builder.AddAttribute(46, "id", "too-many-forwards");
			builder.AddAttribute(47, "role", "alert");
			builder.AddAttribute(48, "class", "alert alert-warning");
			builder.AddContent(49, _tooManyForwardsMessage);
			builder.CloseElement();
		}

		builder.OpenElement(50, "div");
		builder.AddAttribute(51, "class", "d-flex mt-4 align-items-center");
		builder.OpenElement(52, "button");
		builder.AddAttribute(53, "type", "submit");
		builder.AddAttribute(54, "class", "btn btn-primary mr-2 me-2");
		builder.AddAttribute(55, "disabled", _isSubmitInProgress);
		builder.AddContent(56, "Confirm");
		builder.CloseElement();
		if (_isSubmitInProgress)
		{
			builder.AddMarkupContent(57, "<span>Please wait</span>");
		}
		builder.CloseElement();
	}

	/// <summary>
	/// Takes the previous customer's e-mail and the subject as nullable values and passes them
	/// unchanged into the forward call at submit.
	/// </summary>
	public async Task ShowDialog(Guid documentReferenceID, string? previousCustomerEmail, string? approvalRequestEmailSubject)
	{
		try
		{
			_tooManyForwardsMessage = null;
			_documentReferenceID = documentReferenceID;
			_approvalRequestEmailSubject = approvalRequestEmailSubject;
			_userInfoModel = new UserInfo();
			_previousCustomerEmail = previousCustomerEmail;
			// Re-renders before showing so the dialog opens with the empty model and without an
			// old too-many-forwards warning.
			StateHasChanged();
			await _userDetailsDialog.ShowAsync();
		}
		catch (Exception ex)
		{
			await OnError.InvokeAsync(ex);
		}
	}

	private void OnOpen(Syncfusion.Blazor.Popups.BeforeOpenEventArgs args)
	{
		// Caps the dialog height each time it opens.
		args.MaxHeight = "360px";
	}

	private async Task SendApprovalRequestToAnotherUser()
	{
		try
		{
			_tooManyForwardsMessage = null;
			_isSubmitInProgress = true;
			StateHasChanged();
			// The document is read at submit time rather than at open, so the forward targets the
			// revision that is current when the user confirms.
			var documentReference = await DocumentReferenceRepository.GetDocument(TenantCode, _documentReferenceID);
			var documentRevisionID = documentReference.CurrentDocumentRevisionID;
			// The lambda builds the e-mail body from the unique page URL it is given, and the
			// document's CreatedBy value is passed as the last argument.
			var forwardResult = await RequestApprover.ForwardApprovalRequest(TenantCode, _documentReferenceID, documentRevisionID, ApprovalRequestPageURL, _approvalRequestEmailSubject, _previousCustomerEmail, _userInfoModel.CustomerName, _userInfoModel.CustomerEmail, approvalRequestPageInfo => "<html><body><a href='" + approvalRequestPageInfo.ApprovalRequestPageUniqueURL + "'>Approve document</a></body></html>", documentReference.CreatedBy);
			// The flag is reset and the form re-rendered before the callback runs, so the button
			// is enabled again even if the parent keeps the dialog open.
			_isSubmitInProgress = false;
			StateHasChanged();
			// The URL comes from the forward result, while the name and e-mail are the values the
			// user entered.
			await ApprovalRequestSent.InvokeAsync(new ApprovalRequestSentModel(forwardResult.ApprovalRequestURL, _userInfoModel.CustomerEmail, _userInfoModel.CustomerName));
			await _userDetailsDialog.HideAsync();
		}
		catch (Exception ex)
		{
			// Reset on every failure so the user can submit again.
			_isSubmitInProgress = false;
			var tooManyForwards = FindTooManyForwards(ex);
			if (tooManyForwards != null)
			{
				// The dialog stays open with the friendly message so another person can be
				// entered, and OnError isn't raised for this case.
				_tooManyForwardsMessage = tooManyForwards.FriendlyMessage;
				StateHasChanged();
			}
			else
			{
				StateHasChanged();
				await OnError.InvokeAsync(ex);
			}
		}
	}

	/// <summary>
	/// Searches recursively: a direct match is returned, an AggregateException is searched through
	/// its inner exceptions in order with the first match winning, and anything else continues with
	/// its InnerException until null ends the search. For example, an AggregateException holding an
	/// InvalidOperationException whose InnerException is the too-many exception returns that inner
	/// exception.
	/// </summary>
	private static TooManyApprovalRequestForwardsException? FindTooManyForwards(Exception? ex)
	{
		if (ex == null)
		{
			return null;
		}

		if (ex is TooManyApprovalRequestForwardsException tooMany)
		{
			return tooMany;
		}

		if (ex is AggregateException aggregate)
		{
			return aggregate.InnerExceptions.Select(FindTooManyForwards).FirstOrDefault(x => x != null);
		}

		return FindTooManyForwards(ex.InnerException);
	}

	/// <summary>
	/// Passed to ApprovalRequestSent after a successful forward.
	/// </summary>
	public sealed class ApprovalRequestSentModel
	{
		public string ApprovalRequestURL { get; }

		public string CustomerEmail { get; }

		public string CustomerName { get; }

		public ApprovalRequestSentModel(string approvalRequestURL, string customerEmail, string customerName)
		{
			ApprovalRequestURL = approvalRequestURL;
			CustomerEmail = customerEmail;
			CustomerName = customerName;
		}
	}

	/// <summary>
	/// Form model; the attributes drive the DataAnnotationsValidator rendered in the form.
	/// </summary>
	private sealed class UserInfo
	{
		[Required]
		public string CustomerName { get; set; }

		[Required]
		[System.ComponentModel.DataAnnotations.EmailAddress]
		public string CustomerEmail { get; set; }
	}
}
