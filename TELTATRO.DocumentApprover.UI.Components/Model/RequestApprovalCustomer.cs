/*
 * Customer identity whose ID, friendly ID and email must all be set at initialization.
 */
namespace TELTATRO.DocumentApprover.UI.Components.Model;

public sealed class RequestApprovalCustomer
{
	public required string ID { get; init; }
	public required string FriendlyID { get; init; }
	public required string Email { get; init; }
}
