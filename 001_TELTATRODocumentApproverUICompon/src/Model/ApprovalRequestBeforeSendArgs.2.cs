namespace TELTATRO.DocumentApprover.UI.Components.Model
{
    public sealed class ApprovalRequestBeforeSendArgs
    {
        public bool Cancel { get; set; }
    }
}
