namespace TELTATRO.DocumentApprover.Core.Domain.Model.DocumentReferenceParts;

/// <summary>
/// Indicates how an approval request was authenticated for an approval.
/// </summary>
public enum ApprovalAuthenticationMethod
{
    /// <summary>
    /// The approver accessed the approval request via a link that required entering a verification code
    /// that was emailed to the approver.
    /// </summary>
    EmailedVerificationCode = 0,

    /// <summary>
    /// The approver accessed the approval request from an already-signed-in session.
    /// </summary>
    SignedInSession = 1,

    /// <summary>
    /// The approval was recorded by staff with reference to an existing approval.
    /// </summary>
    StaffByReference = 2,

    /// <summary>
    /// The approval was recorded by staff on behalf of the customer.
    /// </summary>
    StaffOnBehalf = 3,
}
