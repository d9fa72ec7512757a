using Syncfusion.Blazor.Popups;

namespace TELTATRO.DocumentApprover.UI.Components.TestSupport;

//Wraps the sf dialog service so that it can be replaced in unit tests.
class DialogServiceWrapper : IDialogService
{
    readonly SfDialogService _dialogService;
        
    public DialogServiceWrapper(SfDialogService dialogService)
    {
        this._dialogService = dialogService;
    }
        
    public async Task<bool> ConfirmAsync(string content, string title, DialogOptions? dialogOptions = null)
    {
        return await this._dialogService.ConfirmAsync(content, title, dialogOptions);        
    }
}
