/*
 * Base form model with a required approver name and a required, email-validated customer email.
 * Subclasses can override the empty hook to fill extra fields from additional document info.
 */
using System.ComponentModel.DataAnnotations;

namespace TELTATRO.DocumentApprover.UI.Components.Model;

public class BasicDocumentApprovalFormModel
{
	[Required]
	[Display(Name = "Name")]
	public string ApproverName { get; set; }

	[Required]
	[Display(Name = "Email")]
	[EmailAddress]
	public string CustomerEmail { get; set; }

	public virtual void ParsePropertiesFromAdditionalDocumentInfo(IReadOnlyDictionary<string, object?> additionalDocumentInfo)
	{
	}
}
