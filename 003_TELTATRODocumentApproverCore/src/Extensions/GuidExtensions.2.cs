using System;

namespace TELTATRO.DocumentApprover.Core.Extensions
{
    static class GuidExtensions
    {
        public static string RemoveDashes(this Guid id)
        {
            return id.ToString().Replace("-","");
        }
    }
}
