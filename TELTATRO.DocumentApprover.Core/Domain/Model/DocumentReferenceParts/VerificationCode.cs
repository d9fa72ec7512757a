/*
 * Mutable record of a code, its expiry time and an optional device ID.
 */
namespace TELTATRO.DocumentApprover.Core.Domain.Model.DocumentReferenceParts;

public sealed class VerificationCode
{
    public string? Code { get; set; }
    public DateTime ExpirationDate { get; set; }
    public string? DeviceID { get; set; }
}
