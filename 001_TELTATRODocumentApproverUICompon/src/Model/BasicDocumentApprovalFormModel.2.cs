using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace TELTATRO.DocumentApprover.UI.Components.Model
{
    public class BasicDocumentApprovalFormModel
    {
        [Display(Name = "Name")]
        [Required]
        public string ApproverName { get; set; }

        [Display(Name = "Email")]
        [Required]
        [EmailAddress]
        public string CustomerEmail { get; set; }

        /// <summary>
        /// This is test-only, for now it is just another way to set the 
        /// values of custom-properties if there are other fields in the PO. For example,
        /// if there was a "SetMySpecialValue" method in the approver,
        /// you would override this method and call "SetMySpecialValue"
        /// in the approver with a property you have added which 
        /// has the expected "special value"
        /// </summary>
        public virtual void ParsePropertiesFromAdditionalDocumentInfo(IReadOnlyDictionary<string, object> additionalDocumentInfo)
        {
        }
    }
}
