/*
 * Registers the document approver plug-in with the host. A static constructor works out the
 * version once. ConfigureServices binds the "DocumentApproverBlick" configuration section to
 * options and registers Syncfusion, a license activation hosted service and the UI components.
 * GetNavItems and GetWidgets each build a new list describing one menu group and one timeline
 * widget.
 */
using TELTATRO.Blicks.Contracts;
using TELTATRO.DocumentApprover.UI.Components.Configuration;
using TELTATRO.DocumentApprover.UI.Components.Extensions;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Reflection;
using Syncfusion.Blazor;
using Microsoft.Extensions.Configuration;

namespace TELTATRO.DocumentApprover.UI.Components;

public sealed class DocumentApproverBlick : IBlick
{    
    /// <summary>
    /// The formatted semver version of the assembly for this blick.
    /// </summary>
    public static readonly string BlickVersion;

    /// <summary>
    /// Runs once for the type before its first use, so every instance reports the same version
    /// string.
    /// </summary>
    static DocumentApproverBlick()
    {
        var informationalVersion = typeof(DocumentApproverBlick).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        // When the informational attribute is absent, it falls back to the assembly version, and
        // to "1.0.0" when that is missing too.
        if (null == informationalVersion)
        {
            informationalVersion = typeof(DocumentApproverBlick).Assembly.GetName().Version?.ToString()
                                    ?? "1.0.0";
        }

        // Drops any build metadata after '+', so "2.3.1+abc123" becomes "2.3.1"; a string without
        // '+' is kept whole.
        BlickVersion = informationalVersion.Split('+')[0];
    }

    public string Name => "DocumentApprover";
    public string Version => BlickVersion;
    public string Group => "TELTATRO";

    public void ConfigureServices(IServiceCollection services)
    {
        // Options bound this way are read from the "DocumentApproverBlick" section when they are
        // first resolved.
        services.AddOptions<DocumentApproverBlickConfiguration>().BindConfiguration("DocumentApproverBlick");
        
        services.AddSyncfusionBlazor();
        services.AddHostedService<SyncfusionLicenseActivation>();
        
        // UI Component Registration
        services.AddDocumentApproverComponents();
    }

    public IEnumerable<BlickNavItem> GetNavItems()
    {
        // The parent entry has a null path, so it only groups the two child pages beneath it.
        return new List<BlickNavItem>()
        {
            new BlickNavItem(
                "Document Approver",
             null,
                "file-earmark-check",
            new List<BlickNavItem>
            {
                new BlickNavItem("Approve Document", "/document-approver/approve", "check2-square"),
                new BlickNavItem("Approval Timeline", "/document-approver/timeline", "clock-history")
            }
                )
        };
    }

    public IEnumerable<BlickWidget> GetWidgets()
    {
        return new List<BlickWidget>()
        {
            new BlickWidget(
                "Approval Timeline",
                typeof(DocumentApprovalTimelineWidget))
        };
    }
}
