namespace TELTATRO.DocumentApprover.UI.Components.Model
{
    public sealed class SendApprovalRequestEmailResult
    {
        public required string ApprovalRequestURL { get; init; }
    }
}
