/*
 * Form model whose single code field must be non-null and non-blank to pass validation.
 */
using System.ComponentModel.DataAnnotations;

namespace TELTATRO.DocumentApprover.UI.Components.Model;

internal sealed class VerificationCodeInput
{
	[Required]
	public string? Code { get; set; }
}
