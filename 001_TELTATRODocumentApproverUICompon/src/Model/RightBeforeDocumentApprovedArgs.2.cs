using System.Collections.Generic;

namespace TELTATRO.DocumentApprover.UI.Components.Model
{
    public sealed class RightBeforeDocumentApprovedArgs<TDocumentApprovalFormModel>
        where TDocumentApprovalFormModel : BasicDocumentApprovalFormModel
    {
        public TDocumentApprovalFormModel Model { get; }

        public IDictionary<string, object> AdditionalDocumentApprovalParameters { get; }

        public RightBeforeDocumentApprovedArgs(TDocumentApprovalFormModel model)
        {
            Model = model;
            AdditionalDocumentApprovalParameters = new Dictionary<string, object>();
        }
    }
}
