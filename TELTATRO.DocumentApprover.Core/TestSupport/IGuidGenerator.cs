/*
 * Creates GUIDs, either with no input or from a name string.
 */
namespace TELTATRO.DocumentApprover.Core.TestSupport;

internal interface IGuidGenerator
{
    Guid NewGuid();
    Guid NewGuid(string name);
}
