/*
 * Puts a confirmation prompt behind an interface returning Task<bool>, with Syncfusion
 * DialogOptions optional and defaulting to null.
 */
using Syncfusion.Blazor.Popups;
using System.Threading.Tasks;

namespace TELTATRO.DocumentApprover.UI.Components.TestSupport
{
    internal interface IDialogService
    {
        Task<bool> ConfirmAsync(string content, string title, DialogOptions dialogOptions = null);
    }
}
