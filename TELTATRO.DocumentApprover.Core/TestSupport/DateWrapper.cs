/*
 * Supplies the real UTC clock and random GUIDs through IDate and IGuidGenerator; the named
 * overload ignores its name and returns a random GUID.
 */
using TELTATRO.Common;

namespace TELTATRO.DocumentApprover.Core.TestSupport;

internal sealed class DateWrapper : IDate
{
    public DateTime UtcNow => DateTime.UtcNow;
}

internal sealed class GuidGenerator : IGuidGenerator
{
    public Guid NewGuid() => Guid.NewGuid();
    public Guid NewGuid(string name) => NewGuid();
}
