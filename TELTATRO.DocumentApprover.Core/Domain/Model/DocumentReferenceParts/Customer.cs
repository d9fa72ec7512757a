/*
 * Customer details where only the email is required. The other setters and the parameterless
 * constructor are internal, so only this assembly can use them.
 */
namespace TELTATRO.DocumentApprover.Core.Domain.Model.DocumentReferenceParts;

public sealed class Customer
{
    public string? CustomerID { get; internal set; }
    public string? CustomerFriendlyID { get; internal set; }
    public string CustomerEmail { get; internal set; }
    public string? CustomerName { get; internal set; }

    public Customer(
        string email)
    {
        CustomerEmail = email;
    }

    internal Customer()
    {
        CustomerEmail = null!;
    }
}
