/*
 * Immutable pair of an approver's email and name, both set only by the constructor.
 */
namespace TELTATRO.DocumentApprover.Core.Domain.Model.DocumentReferenceParts;

public sealed class Approver
{
    public string Email { get; }
    public string Name { get; }
    public Approver(
        string email,
        string name)
    {
        Email = email;
        Name = name;
    }
}
