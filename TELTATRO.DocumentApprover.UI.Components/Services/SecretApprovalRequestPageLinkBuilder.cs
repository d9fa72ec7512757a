using TELTATRO.DocumentApprover.Core.Services;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace TELTATRO.DocumentApprover.UI.Components.Services;

/// <summary>
/// Used to build a secure email link that points the customer to a page where they can log in and see document approval request details.
/// </summary>
/// <remarks>
/// The idea is that, to access a specific DocumentApprovalRequest, customers would need, in theory, only click an email that contains a link with all the necessary query string params to locate such DocumentApprovalRequest:
/// 
/// 1) The base link pointing to the customer-specific approval request page on the web I.E, "example.com/DocumentApprovals/{Customer email}".
/// 
/// 2) The DocumentReferenceID for which approval was being requested - this parameter shall be included in the link as query string.
/// 
/// 3) The DocumentRevisionID for which approval was being requested - this parameter shall be included in the link as query string.
/// 
/// 4) The hashed customer email - this parameter shall be included in the link as query string.
/// 
/// 5) The generated link shall include a query that contains a hash of the request's other parameters.
/// The hashing process is simply concatenating all the other query parameters in an specific order that must not change.
/// </remarks>
internal sealed class SecretApprovalRequestPageLinkBuilder : ISecretApprovalRequestPageLinkBuilder {
	private readonly IHashService _hashService;
	private const string _requestHashParameterName = "hash";
	private const string _hashedCustomerEmailParameterName = "ce";
	private const string _documentReferenceParameterName = "did";
	private const string _documentRevisionParameterName = "drid";
	public SecretApprovalRequestPageLinkBuilder (IHashService hashService) {
		_hashService = hashService;
	}
	public string BuildCompleteSecretLink (Guid documentReferenceID, Guid? documentRevisionID, string customerEmail, string approvalRequestPageURL) {
		string hashedCustomerEmail = _hashService.GetStringHash(customerEmail);
		string hashSequenceForLinkHashGeneration = GenerateSequenceForHash(documentReferenceID.ToString(), documentRevisionID.ToString(), hashedCustomerEmail);
		string secureLinkHash = _hashService.GetStringHash(hashSequenceForLinkHashGeneration);
		return QueryHelpers.AddQueryString(approvalRequestPageURL, new Dictionary<string, string?> { { _documentReferenceParameterName, documentReferenceID.ToString() }, { _documentRevisionParameterName, documentRevisionID.ToString() }, { _hashedCustomerEmailParameterName, hashedCustomerEmail }, { _requestHashParameterName, secureLinkHash } });
	}
	public bool TestIfLinkIsValid (string secretApprovalRequestPageLink, out Guid? documentReferenceID, out Guid? documentRevisionID, out string hashedCustomerEmail) {
		documentReferenceID = Guid.Empty;
		documentRevisionID = Guid.Empty;
		hashedCustomerEmail = null;
		if (!Uri.IsWellFormedUriString(secretApprovalRequestPageLink, UriKind.Absolute) || !TestIfSecretApprovalRequestPageLinkHasNecessaryQueryParams(secretApprovalRequestPageLink)) {
			return false;
		}
		List<string> secureHashSequenceParams = new List<string>();
		Uri secretApprovalRequestPageURI = new Uri(secretApprovalRequestPageLink);
		Dictionary<string, StringValues> queryParams = QueryHelpers.ParseQuery(secretApprovalRequestPageURI.Query);
		Guid.TryParse(queryParams[_documentReferenceParameterName], out var parsedDocumentReferenceID);
		documentReferenceID = parsedDocumentReferenceID;
		hashedCustomerEmail = GetHashedCustomerEmailFromQuery(queryParams);
		secureHashSequenceParams.Add(documentReferenceID.ToString());
		if (queryParams.TryGetValue(_documentRevisionParameterName, out var documentRevisionIDRaw) && Guid.TryParse(documentRevisionIDRaw, out var parsedDocumentRevisionID)) {
			documentRevisionID = parsedDocumentRevisionID;
			secureHashSequenceParams.Add(documentRevisionID.ToString());
		}
		secureHashSequenceParams.Add(hashedCustomerEmail);
		string hashSequenceForValidation = GenerateSequenceForHash(secureHashSequenceParams.ToArray());
		string linkHash = GetHashFromQuery(queryParams);
		return _hashService.CheckStringHashIsValid(hashSequenceForValidation, linkHash);
	}
	private static bool TestIfSecretApprovalRequestPageLinkHasNecessaryQueryParams (string secretApprovalRequestPageLink) {
		Uri secretApprovalRequestPageURI = new Uri(secretApprovalRequestPageLink);
		var queryParamsCollection = HttpUtility.ParseQueryString(secretApprovalRequestPageURI.Query);
		string[] queryParams = queryParamsCollection.AllKeys;
		return queryParams.Contains(_documentReferenceParameterName) && queryParams.Contains(_hashedCustomerEmailParameterName) && queryParams.Contains(_requestHashParameterName);
	}
	private static string GetHashedCustomerEmailFromQuery (Dictionary<string, StringValues> query) {
		return query[_hashedCustomerEmailParameterName];
	}
	private static string GetHashFromQuery (Dictionary<string, StringValues> query) {
		return query[_requestHashParameterName];
	}
	public string GetHashedCustomerEmailFromLink (string secretApprovalRequestPageLink) {
		var query = QueryHelpers.ParseQuery(new Uri(secretApprovalRequestPageLink).Query);
		return GetHashedCustomerEmailFromQuery(query);
	}
	private static string GenerateSequenceForHash (params string[] secureLinkParameters) {
		return string.Join(string.Empty, secureLinkParameters);
	}
}
