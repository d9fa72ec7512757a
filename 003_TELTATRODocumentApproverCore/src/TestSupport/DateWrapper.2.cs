using System;

namespace TELTATRO.DocumentApprover.Core.TestSupport
{
    internal sealed class DateWrapper : IDate
    {
        public DateTime UtcNow => DateTime.UtcNow;
    }
}
