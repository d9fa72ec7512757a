/*
 * The setup the Blick calls: the full component setup with the message dispatcher instance the
 * shell registered, and a storage that refuses to store when the shell registered none.
 */
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.DocumentApprover.UI.Components.Fallbacks;
using TELTATRO.DocumentApprover.UI.Components.StartupExtensions;
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.DocumentApprover.UI.Components.Extensions;

public static class DocumentApproverComponentsExtensions
{
	public static void AddDocumentApproverComponents(this IServiceCollection services)
	{
		var messageDispatcher = services.LastOrDefault(q => q.ServiceType == typeof(IMessageDispatcher))?.ImplementationInstance as IMessageDispatcher;
		services.AddDocumentApproverComponents(messageDispatcher!, _ => new NotConfiguredApprovalRequestFileStorage());
	}
}
