/*
 * Supplies the current UTC time through an interface so it can be replaced.
 */
namespace TELTATRO.DocumentApprover.Core.TestSupport;

internal interface IDate
{
    DateTime UtcNow { get; }
}
