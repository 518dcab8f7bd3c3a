namespace Belveza.Development
{
	//------------------------------------------------------------------------

	public enum NuGetSyncAction
	{
		/// <summary>
		/// Outcome of syncing one package between local and remote feeds.
		/// </summary>
		Uploaded,

		Downloaded,

		SkippedUpToDate,

		Failed,
	}

	//------------------------------------------------------------------------
}
