/*
 * Builds and checks approval-page links that carry a document ID, an optional revision ID, a
 * hashed customer e-mail and a hash over those values. Building hashes the e-mail, joins the
 * values in a fixed order and hashes that sequence again with IHashService. Checking rebuilds the
 * same sequence from the query and compares it with the link's hash parameter, so changing any
 * query value changes the expected hash. The raw e-mail never appears in the link, only its salted
 * hash.
 */
using TELTATRO.DocumentApprover.Core.Services;
using Microsoft.AspNetCore.WebUtilities;
using System.Web;
using Microsoft.Extensions.Primitives;

namespace TELTATRO.DocumentApprover.Infrastructure
{
    internal sealed class SecretApprovalRequestPageLinkBuilder : ISecretApprovalRequestPageLinkBuilder
    {
        private readonly IHashService _hashService;
        private const string _requestHashParameterName = "hash";
        private const string _hashedCustomerEmailParameterName = "ce";
        private const string _documentReferenceParameterName = "did";
        private const string _documentRevisionParameterName = "drid";
        public SecretApprovalRequestPageLinkBuilder(IHashService hashService)
        {
            _hashService = hashService;
        }

        public string BuildCompleteSecretLink(Guid documentReferenceID, Guid? documentRevisionID, string customerEmail, string approvalRequestPageURL)
        {
            string hashedCustomerEmail = _hashService.GetStringHash(customerEmail);
            // The parts are the ID text, the revision text and the e-mail hash, joined with no
            // separator; a null revision adds nothing because string.Join treats null as empty.
            // Example: ID text D, no revision and e-mail hash E give the sequence "DE", and the
            // link hash is GetStringHash("DE").
            string link_linkHash = GenerateSequenceForHash(
                                    documentReferenceID.ToString()
                                    , documentRevisionID?.ToString()!
                                    , hashedCustomerEmail
                                );

            // The Where drops the revision entry when it is null, so links without a revision have
            // no drid parameter; AddQueryString URL-encodes the values.
            return QueryHelpers.AddQueryString(approvalRequestPageURL,
                   new Dictionary<string, string?>
                   {
                       [_documentReferenceParameterName] = documentReferenceID.ToString(),
                       [_documentRevisionParameterName] = documentRevisionID?.ToString(),
                       [_hashedCustomerEmailParameterName] = hashedCustomerEmail,
                       [_requestHashParameterName] = _hashService.GetStringHash(link_linkHash)
                   }
                   .Where(q => q.Value != null)!
               );
        }

        /// <summary>
        /// Outputs are reset first and stay null when the link is malformed or lacks a required
        /// key, but they may already be filled when the hash comparison then fails.
        /// </summary>
        public bool TestIfLinkIsValid(string secretApprovalRequestPageLink, out Guid? documentReferenceID, out Guid? documentRevisionID, out string? hashedCustomerEmail)
        {
            documentReferenceID = null;
            documentRevisionID = null;
            hashedCustomerEmail = null;

            // This check must pass before the dictionary indexers below, which would throw on a
            // missing did, ce or hash key.
            if (Uri.IsWellFormedUriString(secretApprovalRequestPageLink, UriKind.Absolute)
               && TestIfSecretApprovalRequestPageLinkHasNecessaryQueryParams(secretApprovalRequestPageLink))
            {
                var link_linkHashValueParts = new List<string>();
                var uri = new Uri(secretApprovalRequestPageLink);
                var queryValues = QueryHelpers.ParseQuery(uri.Query);

                hashedCustomerEmail = GetHashedCustomerEmailFromQuery(queryValues);
                // A did value that is not a GUID is skipped rather than rejected, leaving
                // documentReferenceID null and the sequence without that part.
                if (Guid.TryParse((string)queryValues[_documentReferenceParameterName], out Guid linkDocumentReferenceID))
                {
                    documentReferenceID = linkDocumentReferenceID;
                    // The part is rendered from the parsed GUID, so a did written in upper case
                    // still yields the lowercase text the builder hashed.
                    link_linkHashValueParts.Add(documentReferenceID.ToString()!);
                }

                // drid is optional and joins the sequence only when it is present and parses, in
                // the same position it has when building.
                if (queryValues.TryGetValue(_documentRevisionParameterName, out StringValues revisionIDStringValues)
                    && Guid.TryParse((string)revisionIDStringValues, out Guid linkDocumentRevisionID))
                {
                    documentRevisionID = linkDocumentRevisionID;
                    link_linkHashValueParts.Add(documentRevisionID.ToString()!);
                }
                // The e-mail hash always comes last, matching the build order.
                link_linkHashValueParts.Add(hashedCustomerEmail);

                // The collection expression turns the list into the params array.
                string link_linkHashValueParams = GenerateSequenceForHash([.. link_linkHashValueParts]);
                string linkHashValue = GetHashFromQuery(queryValues);

                return _hashService.CheckStringHashIsValid(link_linkHashValueParams, linkHashValue);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Only did, ce and hash are required; drid may be absent.
        /// </summary>
        private static bool TestIfSecretApprovalRequestPageLinkHasNecessaryQueryParams(string secretApprovalRequestPageLink)
        {
            var uri = new Uri(secretApprovalRequestPageLink);
            var queryValues = HttpUtility.ParseQueryString(uri.Query);
            var queryKeys = queryValues.AllKeys;
            return queryKeys!.Contains(_documentReferenceParameterName) && queryKeys!.Contains(_hashedCustomerEmailParameterName) && queryKeys!.Contains(_requestHashParameterName);
        }

        /// <summary>
        /// If a key appears more than once, the StringValues cast joins its values with commas, and
        /// that combined text is used.
        /// </summary>
        private static string GetHashedCustomerEmailFromQuery(Dictionary<string, StringValues> query) => (string)query[_hashedCustomerEmailParameterName];
        private static string GetHashFromQuery(Dictionary<string, StringValues> query) => (string)query[_requestHashParameterName];

        /// <summary>
        /// Reads ce without checking the link hash; a missing key throws from the indexer, and a
        /// relative or malformed link throws from the Uri constructor.
        /// </summary>
        public string GetHashedCustomerEmailFromLink(string secretApprovalRequestPageLink)
        {
            var uri = new Uri(secretApprovalRequestPageLink);
            var query = QueryHelpers.ParseQuery(uri.Query);
            return GetHashedCustomerEmailFromQuery(query);
        }

        /// <summary>
        /// Because no separator is used, the result depends entirely on the order of the parts.
        /// </summary>
        private static string GenerateSequenceForHash(params string[] secureLinkParameters) => string.Join("", secureLinkParameters);
    }
}
