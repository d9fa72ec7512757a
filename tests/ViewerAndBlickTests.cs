/*
 * Renders the document pages and widgets on a UiHost and checks the startup wiring. It covers the
 * PDF viewer's data URL and download name, refusal of other content types, error display when no
 * document is found, the approved view with its approver line, the timeline page and widget, and
 * the Blick's navigation and widget metadata. It also covers license activation and setup errors
 * when a prerequisite service is missing. Each test builds its own host and disposes it with
 * using.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using TELTATRO.DocumentApprover.Core.Domain.Commands;
using TELTATRO.DocumentApprover.UI.Components;
using TELTATRO.DocumentApprover.UI.Components.Configuration;
using TELTATRO.DocumentApprover.UI.Components.Pages;
using TELTATRO.DocumentApprover.UI.Components.StartupExtensions;

namespace DocumentApprover.Tests;

public class ViewerAndBlickTests
{
	[Fact]
	public async Task DocumentViewer_ShowsPdfBytes_RefusesOtherTypes_AndDownloadsUnderTheFriendlyID()
	{
		using var host = new UiHost();
		var (pdfID, _) = await host.SendRequest("a@example.com");
		// The second request uses image/png for the same address, so the viewer's refusal of
		// non-PDF types can be checked.
		var (pngID, _) = await host.SendRequest("a@example.com", "image/png");

		var viewer = host.Context.Render<DocumentViewer>(p => p.Add(q => q.TenantCode, TestHost.Tenant).Add(q => q.DocumentReferenceID, pdfID));
		// Files.First is the PDF stored by the first request, and the iframe must show those exact
		// bytes as a base64 data URL.
		viewer.WaitForAssertion(() => Assert.Equal("data:application/pdf;base64," + Convert.ToBase64String(host.Files.Files.First().Value), viewer.Find("iframe").GetAttribute("src")));
		viewer.Find("#download").Click();
		// The download name is the friendly ID plus .pdf, read from the first argument of the
		// recorded JS call.
		viewer.WaitForAssertion(() => Assert.Equal("FRIENDLY-1.pdf", host.Context.JSInterop.Invocations.Single(q => q.Identifier == "downloadFileFromStream").Arguments[0]));

		var other = host.Context.Render<DocumentViewer>(p => p.Add(q => q.TenantCode, TestHost.Tenant).Add(q => q.DocumentReferenceID, pngID));
		other.WaitForAssertion(() => Assert.Contains("Unable to show the file", other.Markup));
	}

	[Fact]
	public void DocumentViewer_DocumentThatCannotBeLoaded_ShowsTheErrorAndRaisesOnError()
	{
		using var host = new UiHost();
		// Added after the host's own registrations, so this empty repository is the one the viewer
		// resolves.
		host.Context.Services.AddSingleton<TELTATRO.DocumentApprover.Core.Repositories.IDocumentReferenceRepository>(new NoDocuments());
		Exception? raised = null;

		var viewer = host.Context.Render<DocumentViewer>(p => p.Add(q => q.TenantCode, TestHost.Tenant).Add(q => q.DocumentReferenceID, Guid.NewGuid()).Add(q => q.OnError, e => raised = e));

		viewer.WaitForAssertion(() => Assert.Contains("Error: failed to load document", viewer.Markup));
		// The loading placeholder must be gone once the error is shown.
		Assert.DoesNotContain("Loading...", viewer.Markup);
		Assert.NotNull(raised);
	}

	[Fact]
	public async Task ApprovedDocumentViewer_ShowsTheApproverAboveTheDocument()
	{
		using var host = new UiHost();
		var (docID, _) = await host.SendRequest("a@example.com");
		// Approval is recorded on the customer's behalf by staff, with "phone" as the command's
		// second argument.
		await host.Dispatcher.SendCommand(new ApproveDocumentOnBehalf(TestHost.Tenant, "phone") { AggregateID = docID, CreatedBy = "staff@example.com" }, TestHost.Tenant);

		var viewer = host.Context.Render<ApprovedDocumentViewer>(p => p.Add(q => q.TenantCode, TestHost.Tenant).Add(q => q.DocumentReferenceAggregateID, docID));

		// The staff address fills both the approver name and the e-mail in the approver line.
		viewer.WaitForAssertion(() => Assert.Contains("Approved by staff@example.com (staff@example.com)", viewer.Find(".mb-3").TextContent));
		// The document iframe must sit in a div that follows the approver line.
		viewer.WaitForAssertion(() => Assert.NotNull(viewer.Find(".mb-3 ~ div iframe")));
	}

	[Fact]
	public async Task Timeline_ListsOnlyTheApprovalEvents_OnItsPageAndInTheWidget()
	{
		var docID = Guid.NewGuid();
		// widgetDocument becomes DefaultDocumentReferenceAggregateID, so the widget shows this
		// document without any navigation.
		using var host = new UiHost(widgetDocument: docID);
		await host.SendRequest("a@example.com", documentID: docID);
		// Views the document with verification already completed, using services resolved from the
		// configured container.
		await host.Dispatcher.SendCommand(new ViewDocument(host.Get<TELTATRO.DocumentApprover.Core.Services.IPubSub>(), host.Get<TELTATRO.DocumentApprover.Core.Services.IHashService>(),
			host.Get<TELTATRO.DocumentApprover.Core.Services.IEmailSender>(), TestHost.Tenant, "d1", host.Get<TELTATRO.DocumentApprover.Core.Services.IHashService>().GetStringHash("a@example.com"), new(""), "Code")
		{ AggregateID = docID, IdentityVerificationAlreadyCompleted = true }, TestHost.Tenant);

		host.Get<NavigationManager>().NavigateTo("http://localhost/document-approver/timeline");
		// Without the query parameter the page shows a hint that mentions aggregateID.
		Assert.Contains("?aggregateID=", host.Context.Render<DocumentTimelinePage>().Markup);
		host.Get<NavigationManager>().NavigateTo("http://localhost/document-approver/timeline?aggregateID=" + docID);
		var page = host.Context.Render<DocumentTimelinePage>();
		// Exactly two entries are expected, with ApprovalConfirmationEmailSent listed before
		// DocumentViewed.
		page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("li").Count));
		Assert.Contains("ApprovalConfirmationEmailSent", page.FindAll("li")[0].TextContent);
		Assert.Contains("DocumentViewed", page.FindAll("li")[1].TextContent);

		var widget = host.Context.Render<DocumentApprovalTimelineWidget>();
		widget.WaitForAssertion(() => Assert.Equal(2, widget.FindAll("li").Count));
		// A fresh host defaults to Guid.Empty, and its widget shows an info alert instead of a
		// list.
		using var empty = new UiHost();
		Assert.Contains("alert-info", empty.Context.Render<DocumentApprovalTimelineWidget>().Markup);
	}

	[Fact]
	public async Task Blick_ConfiguresServicesThatRenderBothPages_AndDescribesItself()
	{
		using var host = new UiHost();
		var blick = new DocumentApproverBlick();

		// Navigates to the secret link the request produced, so the approval page reads its
		// parameters from the URL.
		host.Get<NavigationManager>().NavigateTo((await host.SendRequest("a@example.com")).Link);
		var approvalPage = host.Context.Render<CustomerApprovalPage>();
		approvalPage.WaitForAssertion(() => Assert.Contains("Welcome!", approvalPage.Markup));
		Assert.Contains("alert-info", host.Context.Render<DocumentTimelinePage>().Markup);
		var group = Assert.Single(blick.GetNavItems());
		Assert.Equal(new[] { "/document-approver/approve", "/document-approver/timeline" }, group.Children!.Select(q => q.Path));
		Assert.Equal(typeof(DocumentApprovalTimelineWidget), Assert.Single(blick.GetWidgets()).ComponentType);
		Assert.Equal(("DocumentApprover", "TELTATRO"), (blick.Name, blick.Group));
		// Version must begin with three dot-separated numbers.
		Assert.Matches("^\\d+\\.\\d+\\.\\d+", blick.Version);
	}

	[Fact]
	public async Task LicenseActivation_RegistersAConfiguredKey_AndSkipsABlankOne()
	{
		// Builds a container holding the given key and starts every registered hosted service.
		async Task Start(string? key)
		{
			var services = new ServiceCollection();
			services.AddSingleton(Options.Create(new DocumentApproverBlickConfiguration { SyncfusionLicenseKey = key }));
			services.AddHostedService<SyncfusionLicenseActivation>();
			foreach (var hosted in services.BuildServiceProvider().GetServices<IHostedService>())
			{
				await hosted.StartAsync(default);
			}
		}

		await Start("KEY-1");
		await Start(" ");
		// The blank key is skipped, so KEY-1 stays as the registered license key.
		Assert.Equal("KEY-1", Syncfusion.Licensing.SyncfusionLicenseProvider.RegisteredLicenseKey);
	}

	[Fact]
	public void Setup_MissingPrerequisite_ThrowsNamingIt()
	{
		// Both setup calls on an empty collection must fail with a message naming the missing
		// IServiceBusPublisherFactory.
		var full = Assert.ThrowsAny<Exception>(() => new ServiceCollection().AddDocumentApproverComponents(null!, _ => null!));
		Assert.Contains("IServiceBusPublisherFactory", full.Message);
		var minimal = Assert.ThrowsAny<Exception>(() => new ServiceCollection().AddDocumentApproverMinimalComponents(null!));
		Assert.Contains("IServiceBusPublisherFactory", minimal.Message);
	}

	/// <summary>
	/// A repository double that finds no document for any ID.
	/// </summary>
	private sealed class NoDocuments : TELTATRO.DocumentApprover.Core.Repositories.IDocumentReferenceRepository
	{
		public Task<TELTATRO.DocumentApprover.Core.Domain.Model.DocumentReference?> GetDocument(string tenantCode, Guid documentReferenceID, CancellationToken cancellationToken = default)
			=> Task.FromResult<TELTATRO.DocumentApprover.Core.Domain.Model.DocumentReference?>(null);
	}
}
