/*
 * Formats a GUID as its 32 hex digits with the dashes removed.
 */
namespace TELTATRO.DocumentApprover.Core.Extensions;

internal static class GuidExtensions
{
    public static string RemoveDashes(this Guid id) => id.ToString().Replace("-", "");
        
}
