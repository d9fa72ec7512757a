namespace TELTATRO.DocumentApprover.UI.Components.Model
{
    public sealed class ForwardApprovalRequestResult
    {
        public required string ApprovalRequestURL { get; init; }
    }
}
