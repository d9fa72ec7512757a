/*
 * Renders the customer approval page and the approval form with bUnit against a UiHost and checks
 * what the browser would show. The tests cover the emailed-code gate, the redirect from an old
 * revision, a bad link, a tab that is already verified, and the forward dialog with its limit.
 * Open sets the host's NavigationManager to a link before rendering, so each render starts from
 * that address. Emails, events and the current URL all come from the one host that a test shares
 * across its renders.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using TELTATRO.DocumentApprover.Core.Domain.Events;
using TELTATRO.DocumentApprover.UI.Components;
using TELTATRO.DocumentApprover.UI.Components.Pages;
using TELTATRO.DocumentApprover.UI.Components.Services;

namespace DocumentApprover.Tests;

public class ApprovalFormTests : IDisposable
{
	/// <summary>
	/// xUnit builds a new instance for each test, so every test gets its own host and the Dispose
	/// below clears it.
	/// </summary>
	private readonly UiHost _host = new();

	public void Dispose() => _host.Dispose();

	private IRenderedComponent<CustomerApprovalPage> Open(string link)
	{
		_host.Get<NavigationManager>().NavigateTo(link);
		return _host.Context.Render<CustomerApprovalPage>();
	}

	/// <summary>
	/// Takes the code from the newest VerificationCodeSent event, so the test enters whatever the
	/// page last sent without parsing the email; Last throws if no code was sent yet.
	/// </summary>
	private async Task<string?> LastCode(Guid docID)
		=> (await _host.EventStore.GetEvents(docID, TestHost.Tenant)).OfType<VerificationCodeSent>().Last().VerificationCode;

	[Fact]
	public async Task Customer_VerifiesWithTheEmailedCode_AndApproves()
	{
		var (docID, link) = await _host.SendRequest("a@example.com");
		var page = Open(link);

		page.WaitForAssertion(() => Assert.Contains("Welcome!", page.Markup));
		// The welcome screen means a code went out, and the latest email must contain that latest
		// stored code.
		Assert.Contains(await LastCode(docID), _host.Emails().Last());

		// A wrong code is tried first and must produce the rejection message before the right code
		// is entered.
		page.Find("input[maxlength]").Change("abc");
		page.Find("form").Submit();
		page.WaitForAssertion(() => Assert.Contains("Rejected!", page.Markup));

		page.Find("input[maxlength]").Change(await LastCode(docID));
		page.Find("form").Submit();
		page.WaitForAssertion(() => Assert.NotNull(page.Find("iframe.e-pdfviewer")));
		// The second form-control input holds the customer's address, shown read-only; the first
		// input is the name, which is filled next.
		var email = page.FindAll("input.form-control")[1];
		Assert.Equal(("a@example.com", true), (email.GetAttribute("value"), email.HasAttribute("readonly")));

		page.FindAll("input.form-control")[0].Change("Ann Approver");
		// Name, checkbox, then submit; the markup must afterwards show the name with the address,
		// and the last email must carry Approval.pdf.
		page.Find("input[type=checkbox]").Change(true);
		page.Find("form").Submit();
		page.WaitForAssertion(() => Assert.Contains("Ann Approver (a@example.com)", page.Markup));
		Assert.Contains("Approval.pdf", _host.Emails().Last());
	}

	[Fact]
	public async Task OldRevisionRedirects_BadLinkIsReported_AndAVerifiedTabSkipsTheCode()
	{
		var (docID, oldLink) = await _host.SendRequest("a@example.com");
		// Sending again with the same documentID gives a new link, so opening the first link must
		// move the NavigationManager to the current one.
		var (_, currentLink) = await _host.SendRequest("a@example.com", documentID: docID);
		var navigation = _host.Get<NavigationManager>();
		Open(oldLink);
		Assert.Equal(currentLink, navigation.Uri);

		var incorrect = false;
		// A page URL that carries only did must make the form call IncorrectRequestApprovalLink.
		navigation.NavigateTo(UiHost.PageURL + "?did=" + docID);
		_host.Context.Render<BasicDocumentApprovalForm>(p => p
			.Add(q => q.TenantCode, TestHost.Tenant)
			.Add(q => q.ApprovalRequestPageURL, UiHost.PageURL)
			.Add(q => q.IncorrectRequestApprovalLink, () => { incorrect = true; }));
		Assert.True(incorrect);

		var page = Open(currentLink);
		page.WaitForAssertion(() => Assert.Contains("Welcome!", page.Markup));
		page.Find("input[maxlength]").Change(await LastCode(docID));
		page.Find("form").Submit();
		page.WaitForAssertion(() => Assert.NotNull(page.Find("iframe.e-pdfviewer")));
		var emailsBefore = _host.Emails().Length;

		// A second render of the same link in this host must go straight to the viewer without
		// sending another email.
		var again = Open(currentLink);
		again.WaitForAssertion(() => Assert.NotNull(again.Find("iframe.e-pdfviewer")));
		Assert.Equal(emailsBefore, _host.Emails().Length);
	}

	[Fact]
	public async Task ForwardDialog_EmailsTheNewPerson_AndShowsTheLimitInside()
	{
		var (docID, link) = await _host.SendRequest("a@example.com");
		var page = Open(link);
		page.WaitForAssertion(() => Assert.Contains("Welcome!", page.Markup));
		// This second render of the same link is opened before the forward and used later as the
		// out-of-date page.
		var stale = Open(link);
		stale.WaitForAssertion(() => Assert.Contains("Welcome!", stale.Markup));

		page.Find("a[href='#']").Click();
		page.WaitForAssertion(() => Assert.Contains("display:block", page.Find(".e-dialog-container").GetAttribute("style")));
		page.Find(".e-dialog input[id^=name]").Change("Bob Other");
		page.Find(".e-dialog input[id^=email]").Change("bob@example.com");
		page.Find(".e-dialog form").Submit();

		page.WaitForAssertion(() => Assert.Contains("Please have Bob Other check their email", page.Markup));
		var forwarded = _host.Emails().Last();
		Assert.Contains("bob@example.com", forwarded);
		// The forwarded email must name both the new recipient and the staff address.
		Assert.Contains("staff@example.com", forwarded);
		_host.Get<NavigationManager>().NavigateTo(link);
		// After the forward, clicking on the stale render must leave its dialog hidden.
		stale.Find("a[href='#']").Click();
		Assert.DoesNotContain("display:block", stale.Find(".e-dialog-container").GetAttribute("style"));

		var (otherID, otherLink) = await _host.SendRequest("c@example.com");
		// Five forwards made directly through IRequestApprover use up the limit for otherID, so
		// the sixth, sent through the dialog, must show the too-many-forwards element inside the
		// dialog.
		for (var i = 0; i < 5; i++)
		{
			await _host.Get<IRequestApprover>().ForwardApprovalRequest(TestHost.Tenant, otherID, null, UiHost.PageURL, "Fwd", "nobody@example.com", "N", $"n{i}@example.com", _ => "body", "staff");
		}
		var limited = Open(otherLink);
		limited.WaitForAssertion(() => Assert.Contains("Welcome!", limited.Markup));
		limited.Find("a[href='#']").Click();
		limited.Find(".e-dialog input[id^=name]").Change("Six");
		limited.Find(".e-dialog input[id^=email]").Change("six@example.com");
		limited.Find(".e-dialog form").Submit();
		limited.WaitForAssertion(() => Assert.NotNull(limited.Find(".e-dialog #too-many-forwards")));
	}
}
