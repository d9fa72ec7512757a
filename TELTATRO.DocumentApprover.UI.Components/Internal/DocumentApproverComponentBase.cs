/*
 * Base component whose UpdateUI queues a re-render, then yields so rendering can happen before the
 * caller continues.
 */
using Microsoft.AspNetCore.Components;

namespace TELTATRO.DocumentApprover.UI.Components.Internal;

public abstract class DocumentApproverComponentBase : ComponentBase
{
	public async Task UpdateUI()
	{
		StateHasChanged();
		await Task.Yield();
	}
}
