/*
 * Adapts SfDialogService to IDialogService by passing confirmation calls straight through, so
 * components can depend on the interface rather than the concrete Syncfusion type.
 */
using Syncfusion.Blazor.Popups;

namespace TELTATRO.DocumentApprover.UI.Components.TestSupport;

internal class DialogServiceWrapper : IDialogService
{
	private readonly SfDialogService _dialogService;

	public DialogServiceWrapper(SfDialogService dialogService)
	{
		_dialogService = dialogService;
	}

	public async Task<bool> ConfirmAsync(string content, string title, DialogOptions? dialogOptions = null)
	{
		return await _dialogService.ConfirmAsync(content, title, dialogOptions);
	}
}
