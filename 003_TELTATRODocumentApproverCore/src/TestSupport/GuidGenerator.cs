using System;

namespace TELTATRO.DocumentApprover.Core.TestSupport
{
    internal sealed class GuidGenerator : IGuidGenerator
    {
        public Guid NewGuid()
        {
            return Guid.NewGuid();
        }
        public Guid NewGuid(string name)
        {
            return NewGuid();
        }
    }
}
