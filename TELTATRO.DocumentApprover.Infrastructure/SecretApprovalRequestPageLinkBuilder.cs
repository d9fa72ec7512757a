/*
 * Builds approval-page links and verifies them with a hash of their own query values. A link
 * carries the document reference ID, an optional revision ID, the salted hash of the customer's
 * email and a request hash. The request hash is the salted hash of those values joined in that
 * order. Verification parses the same values back from the link, joins them in the same order and
 * compares the result with the hash parameter.
 */
using TELTATRO.DocumentApprover.Core.Services;
using Microsoft.AspNetCore.WebUtilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace TELTATRO.DocumentApprover.Infrastructure
{
    //Secure link: somePageEndpoint?did={DocumentReferenceID}&drid={DocumentRevisionID}&ce={hashedCustomerEmail}&hash={requestHash}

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
            // Only the salted hash of the email goes into the link, so the address itself never
            // appears in the URL, yet the customer can still be matched by hashing their email
            // again.
            string hashedCustomerEmail = _hashService.GetStringHash(customerEmail);
            // The parts are joined with no separator, and a null revision becomes an empty string.
            // Without a revision the sequence is the reference GUID text followed directly by the
            // email hash, the same sequence that verification builds when drid is absent.
            string secureLinkParts = GenerateSequenceForHash(documentReferenceID.ToString(), documentRevisionID?.ToString(), hashedCustomerEmail);
            string requestHash = _hashService.GetStringHash(secureLinkParts);

            // The null filter removes the drid entry when there is no revision, so the link has no
            // empty drid= parameter.
            var queryParams = new Dictionary<string, string>
            {
                [_documentReferenceParameterName] = documentReferenceID.ToString(),
                [_documentRevisionParameterName] = documentRevisionID?.ToString(),
                [_hashedCustomerEmailParameterName] = hashedCustomerEmail,
                [_requestHashParameterName] = requestHash
            }.Where(q => q.Value is not null);

            // AddQueryString URL-encodes each value and appends with '?' or '&' depending on
            // whether the page URL already has a query.
            return QueryHelpers.AddQueryString(approvalRequestPageURL, queryParams);
        }

        public bool TestIfLinkIsValid(string secretApprovalRequestPageLink, out Guid? documentReferenceID, out Guid? documentRevisionID, out string hashedCustomerEmail)
        {
            // The out values are cleared first, so every false return leaves all three null.
            documentReferenceID = null;
            documentRevisionID = null;
            hashedCustomerEmail = null;

            // drid is not required here, because a link built without a revision has no drid
            // parameter. A relative or malformed URL returns false before any parsing.
            if (Uri.IsWellFormedUriString(secretApprovalRequestPageLink, UriKind.Absolute) 
                && TestIfSecretApprovalRequestPageLinkHasNecessaryQueryParams(secretApprovalRequestPageLink))
            {
                var secureLinkSequence = new List<string>();
                var uriQuery = new Uri(secretApprovalRequestPageLink).Query;
                var query = QueryHelpers.ParseQuery(uriQuery);
                hashedCustomerEmail = GetHashedCustomerEmailFromQuery(query);

                // If did does not parse as a GUID, documentReferenceID stays null and the sequence
                // is built without it.
                if (Guid.TryParse(query[_documentReferenceParameterName], out Guid docRefIDVal))
                {
                    documentReferenceID = docRefIDVal;
                    // Parsing and then re-formatting gives the same lowercase hyphenated form that
                    // Guid.ToString produced when the link was built, so a link whose GUID case
                    // was changed still gives the same sequence.
                    secureLinkSequence.Add(documentReferenceID.ToString());
                }
                // A drid that is missing or does not parse is left out, so the sequence matches
                // one built without a revision.
                if (query.TryGetValue(_documentRevisionParameterName, out var docRevIDQueryStringVal) && Guid.TryParse(docRevIDQueryStringVal, out Guid docRevIDVal))
                {
                    documentRevisionID = docRevIDVal;
                    secureLinkSequence.Add(documentRevisionID.ToString());
                }

                // The email hash goes last, in the same order as in BuildCompleteSecretLink.
                // Changing the order in either place breaks every link.
                secureLinkSequence.Add(hashedCustomerEmail);

                var secureLink = GenerateSequenceForHash(secureLinkSequence.ToArray());
                var hash = GetHashFromQuery(query);

                return _hashService.CheckStringHashIsValid(secureLink, hash);
            }

            return false;
        }

        /// <summary>
        /// Only the presence of the keys is checked here, so a key with an empty value such as
        /// "hash=" still passes, and the hash comparison decides the result.
        /// </summary>
        private static bool TestIfSecretApprovalRequestPageLinkHasNecessaryQueryParams(string secretApprovalRequestPageLink)
        {
            var uri = new Uri(secretApprovalRequestPageLink);
            var uriQuery = uri.Query;
            var allQueryParamNamesFromLink = HttpUtility.ParseQueryString(uriQuery).AllKeys;
            return allQueryParamNamesFromLink.Contains(_documentReferenceParameterName)
                && allQueryParamNamesFromLink.Contains(_hashedCustomerEmailParameterName)
                && allQueryParamNamesFromLink.Contains(_requestHashParameterName);
        }

        /// <summary>
        /// The indexer throws if the key is absent. If the key is repeated, the
        /// StringValues-to-string conversion joins the values with commas.
        /// </summary>
        private static string GetHashedCustomerEmailFromQuery(Dictionary<string, Microsoft.Extensions.Primitives.StringValues> query)
        {
            return query[_hashedCustomerEmailParameterName];
        }

        private static string GetHashFromQuery(Dictionary<string, Microsoft.Extensions.Primitives.StringValues> query)
        {
            return query[_requestHashParameterName];
        }

        /// <summary>
        /// Reads the ce value straight from the link, without checking the request hash or whether
        /// the key is present. A relative URL makes the Uri constructor throw.
        /// </summary>
        public string GetHashedCustomerEmailFromLink(string secretApprovalRequestPageLink)
        {
            var uri = new Uri(secretApprovalRequestPageLink);
            var uriQuery = uri.Query;
            var query = QueryHelpers.ParseQuery(uriQuery);
            return GetHashedCustomerEmailFromQuery(query);
        }

        /// <summary>
        /// With no separator, the join is plain concatenation of the parts, and null parts count as
        /// empty.
        /// </summary>
        private static string GenerateSequenceForHash(params string[] secureLinkParameters)
        {
            return string.Join("", secureLinkParameters);
        }
    }
}
