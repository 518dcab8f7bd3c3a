/*
 * Names the two shell choices, Cmd and PowerShell, as one selectable value.
 */
namespace Belveza.Development.AI
{
	//------------------------------------------------------------------------

	public enum AICodingTerminalShell
	{
		Cmd,
		PowerShell,
	}

	//------------------------------------------------------------------------
}
