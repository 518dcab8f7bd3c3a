/*
 * Two parser contracts: one yields the work sessions found under a provider's root folder for a
 * machine, the other yields the prompt turns read from one session file.
 */
using System;
using System.Collections.Generic;

namespace Belveza.Development.AI.Parsing
{
	//------------------------------------------------------------------------

	public interface IAISessionParser
	{
		IEnumerable<AIWorkSession> ParseSessions(string providerRootPath, string machineName, DateTime? startDate = null, DateTime? endDate = null);
	}

	//------------------------------------------------------------------------

	public interface IAIPromptTurnParser
	{
		/// <summary>
		/// Takes the path of a single session file, not a root folder.
		/// </summary>
		IEnumerable<AIPromptTurn> ParsePromptTurns(string sessionFile, string machineName);
	}

	//------------------------------------------------------------------------
}
