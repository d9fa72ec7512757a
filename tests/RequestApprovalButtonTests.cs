/*
 * Renders the approval-request button under bUnit on a UiHost and checks what it sends. It covers
 * one e-mail with its own link per customer over a single stored document, and nothing sent for an
 * invalid address or a before-send cancel. It also checks a confirm prompt when a request is
 * already outstanding, and a disabled button for a blank tenant. Each test gets its own host,
 * disposed afterwards, so the outbox files and stored files are counted per test.
 */
using Bunit;
using NodaTime;
using TELTATRO.DocumentApprover.UI.Components;
using TELTATRO.DocumentApprover.UI.Components.Model;
using static TELTATRO.DocumentApprover.UI.Components.RequestApprovalButton;

namespace DocumentApprover.Tests;

public class RequestApprovalButtonTests : IDisposable
{
	private readonly UiHost _host = new();

	public void Dispose() => _host.Dispose();

	/// <summary>
	/// Sets every required parameter to fixed values. more adds test-specific callbacks, and tenant
	/// can be swapped to test a blank one. The e-mail content puts the unique page URL in an href,
	/// so tests can pull each link back out of the outbox.
	/// </summary>
	private IRenderedComponent<RequestApprovalButton> Render(Guid? documentID, RequestApprovalCustomer[] customers, Action<ComponentParameterCollectionBuilder<RequestApprovalButton>>? more = null, string tenant = TestHost.Tenant)
		=> _host.Context.Render<RequestApprovalButton>(p =>
		{
			p.Add(q => q.DocumentReferenceAggregateID, documentID)
				.Add(q => q.TenantCode, tenant)
				.Add(q => q.ApprovalRequestPageURL, UiHost.PageURL)
				.Add(q => q.ApprovalRequestEmailContentFunc, info => $"<a href='{info.ApprovalRequestPageUniqueURL}'>Approve</a>")
				.Add(q => q.CustomersFunc, () => customers)
				.Add(q => q.ApprovalRequestEmailSubject, "Please approve")
				.Add(q => q.ApprovalTimeZone, DateTimeZone.Utc)
				.Add(q => q.GetDocumentContentFunc, () => Task.FromResult(new DocumentContent(TestHost.MakePdf(1), "application/pdf")))
				.Add(q => q.ExternalSystemRecordID, "REC-1")
				.Add(q => q.ApprovalRequestInitiatorUsername, "staff")
				.Add(q => q.ApprovalRequestInitiatorEmail, "staff@example.com");
			more?.Invoke(p);
		});

	/// <summary>
	/// IDs are derived from the address, so each customer is distinct.
	/// </summary>
	private static RequestApprovalCustomer Customer(string email) => new() { ID = "ID-" + email, FriendlyID = "F-" + email, Email = email };

	[Fact]
	public void SendsOneEmailWithItsOwnLinkPerCustomer_StoringTheDocumentOnce()
	{
		ApprovalRequestSentArgs? sent = null;
		var button = Render(null, new[] { Customer("a@example.com"), Customer("b@example.com") }, p => p.Add(q => q.ApprovalRequestSent, args => { sent = args; }));

		// The button stays disabled until initialisation finishes, so the click waits for the
		// attribute to go away.
		button.WaitForAssertion(() => Assert.False(button.Find("button").HasAttribute("disabled")));
		button.Find("button").Click();

		button.WaitForAssertion(() => Assert.NotNull(sent));
		// Two customers but a single stored file: the document is stored once and shared by both
		// requests.
		Assert.Single(_host.Files.Files);
		var emails = _host.Emails();
		Assert.Equal(2, emails.Length);
		// Takes the text between href=' and the next apostrophe in each outbox file, which is the
		// customer's unique link.
		var links = emails.Select(q => System.Text.RegularExpressions.Regex.Match(q, "href='([^']+)'").Groups[1].Value).ToList();
		Assert.All(links, link => Assert.Contains($"did={sent!.DocumentReferenceAggregateID}", link));
		Assert.NotEqual(links[0], links[1]);
		Assert.Contains("a@example.com", emails[0] + emails[1]);
		Assert.Contains("b@example.com", emails[0] + emails[1]);
	}

	[Fact]
	public void InvalidCustomerOrCancelledBeforeSend_SendsNothing()
	{
		var invalid = Render(null, new[] { Customer("not-an-email") });
		invalid.WaitForAssertion(() => Assert.False(invalid.Find("button").HasAttribute("disabled")));
		invalid.Find("button").Click();
		// An address that fails validation must surface as a danger alert.
		invalid.WaitForAssertion(() => Assert.NotNull(invalid.Find(".alert-danger")));

		var cancelled = Render(null, new[] { Customer("a@example.com") }, p => p.Add(q => q.ApprovalRequestBeforeSend, args => { args.Cancel = true; }));
		cancelled.WaitForAssertion(() => Assert.False(cancelled.Find("button").HasAttribute("disabled")));
		cancelled.Find("button").Click();

		// Neither render sent mail or stored a file, checked against this test's own outbox and
		// file store.
		Assert.Empty(_host.Emails());
		Assert.Empty(_host.Files.Files);
	}

	[Fact]
	public async Task OutstandingRequest_IsReported_AndAResendAsksToConfirm()
	{
		var (docID, _) = await _host.SendRequest("a@example.com");
		var stages = new List<StageOfReadinessToSendRequestType>();
		var resendCancelled = false;
		// The browser confirm prompt is stubbed to answer false, which declines the resend.
		_host.Context.JSInterop.Setup<bool>("confirm", _ => true).SetResult(false);

		// fresh uses an unknown random ID and should report Ready; open uses the sent request and
		// should report HasOutstandingApprovalRequest. Stages are recorded in render order.
		var fresh = Render(Guid.NewGuid(), new[] { Customer("a@example.com") }, p => p.Add(q => q.ButtonInitializationSucceeded, args => stages.Add(args.StageOfReadinessToSendRequest)));
		var open = Render(docID, new[] { Customer("a@example.com") }, p => p
			.Add(q => q.ButtonInitializationSucceeded, args => stages.Add(args.StageOfReadinessToSendRequest))
			.Add(q => q.RequestApprovalResendCancelled, () => { resendCancelled = true; }));
		open.WaitForAssertion(() => Assert.Equal(2, stages.Count));
		Assert.Equal(new[] { StageOfReadinessToSendRequestType.Ready, StageOfReadinessToSendRequestType.HasOutstandingApprovalRequest }, stages);

		open.Find("button").Click();
		open.WaitForAssertion(() => Assert.True(resendCancelled));
		// confirm was asked once, and only the original request's e-mail exists.
		Assert.Single(_host.Context.JSInterop.Invocations, q => q.Identifier == "confirm");
		Assert.Single(_host.Emails());
	}

	[Fact]
	public void BlankTenant_KeepsTheButtonDisabled()
	{
		// A whitespace-only tenant must show an error and keep the button disabled.
		var button = Render(null, new[] { Customer("a@example.com") }, tenant: " ");

		button.WaitForAssertion(() => Assert.NotNull(button.Find(".alert-danger")));
		Assert.True(button.Find("button").HasAttribute("disabled"));
	}
}
