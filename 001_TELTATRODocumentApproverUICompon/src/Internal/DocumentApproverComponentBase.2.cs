using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;

namespace TELTATRO.DocumentApprover.UI.Components.Internal
{
    public abstract class DocumentApproverComponentBase : ComponentBase
    {
        public async Task UpdateUI()
        {
            StateHasChanged();
            await Task.Yield();
        }
    }
}
