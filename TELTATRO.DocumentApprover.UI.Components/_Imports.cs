/*
 * Empty class whose Execute method does nothing; no code here calls it.
 */
namespace TELTATRO.DocumentApprover.UI.Components;

public class _Imports
{
	protected void Execute()
	{
	}
}
