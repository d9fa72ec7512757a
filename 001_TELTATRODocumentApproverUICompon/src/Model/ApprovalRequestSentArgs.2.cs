using System;

namespace TELTATRO.DocumentApprover.UI.Components.Model
{
    public sealed class ApprovalRequestSentArgs
    {
        public Guid DocumentReferenceAggregateID { get; }

        public ApprovalRequestSentArgs(Guid documentReferenceAggregateID)
        {
            DocumentReferenceAggregateID = documentReferenceAggregateID;
        }
    }
}
