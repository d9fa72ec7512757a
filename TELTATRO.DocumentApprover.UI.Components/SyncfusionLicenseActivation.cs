/*
 * Registers the Syncfusion licence key from DocumentApproverBlickConfiguration when the host
 * starts, and skips registration when the key is null, empty or whitespace. Stopping the host does
 * nothing.
 */
using TELTATRO.DocumentApprover.UI.Components.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using System.Threading;
using System.Threading.Tasks;
using Syncfusion.Licensing;

namespace TELTATRO.DocumentApprover.UI.Components;

internal sealed class SyncfusionLicenseActivation : IHostedService
{
	private readonly IOptions<DocumentApproverBlickConfiguration> _options;

	public SyncfusionLicenseActivation(IOptions<DocumentApproverBlickConfiguration> options)
	{
		_options = options;
	}

	public Task StartAsync(CancellationToken cancellationToken)
	{
		var key = _options.Value.SyncfusionLicenseKey;
		if (!string.IsNullOrWhiteSpace(key))
		{
			SyncfusionLicenseProvider.RegisterLicense(key);
		}

		return Task.CompletedTask;
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		return Task.CompletedTask;
	}
}
