/*
 * Builds approval page links from a document reference, optional revision and customer email, and
 * parses links back. Parsing yields the hashed email, or whether the link is valid along with its
 * IDs.
 */
namespace TELTATRO.DocumentApprover.Core.Services;

internal interface ISecretApprovalRequestPageLinkBuilder
{
    string BuildCompleteSecretLink(Guid documentReferenceID,
        Guid? documentRevisionID, string customerEmail, string approvalRequestPageURL);

    string GetHashedCustomerEmailFromLink(string secretApprovalRequestPageLink);
    bool TestIfLinkIsValid(string secretApprovalRequestPageLink, out Guid? documentReferenceID, out Guid? documentRevisionID, out string hashedCustomerEmail);
}
