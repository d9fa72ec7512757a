/*
 * Settings bound from the "DocumentApproverBlick" configuration section: the tenant, the approval
 * page and its e-mail texts, the widget's document and the Syncfusion licence key.
 */
namespace TELTATRO.DocumentApprover.UI.Components.Configuration;

public sealed class DocumentApproverBlickConfiguration
{
	public string TenantCode { get; set; } = null!;
	public string ApprovalRequestPageURL { get; set; } = null!;
	public string VerificationCodeEmailSubject { get; set; } = null!;
	public string DocumentApprovedEmailConfirmationSubject { get; set; } = null!;
	public string DocumentApprovedEmailConfirmationContent { get; set; } = null!;
	public Guid DefaultDocumentReferenceAggregateID { get; set; }
	public string? SyncfusionLicenseKey { get; set; }
}
