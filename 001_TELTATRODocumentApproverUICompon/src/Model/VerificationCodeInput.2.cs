using System.ComponentModel.DataAnnotations;

namespace TELTATRO.DocumentApprover.UI.Components.Model
{
    internal sealed class VerificationCodeInput
    {
        [Required]
        public string Code { get; set; }
    }
}
