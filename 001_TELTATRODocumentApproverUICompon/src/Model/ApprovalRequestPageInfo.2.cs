namespace TELTATRO.DocumentApprover.UI.Components.Model
{
    public sealed class ApprovalRequestPageInfo
    {
        public string ApprovalRequestPageUniqueURL { get; }

        public ApprovalRequestPageInfo(string approvalRequestPageURL)
        {
            ApprovalRequestPageUniqueURL = approvalRequestPageURL;
        }
    }
}
