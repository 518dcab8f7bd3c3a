/*
 * Records the outcome of synchronizing one package: which package id and version was handled, and
 * whether it was uploaded, downloaded, skipped as already present, or failed. ToString turns the
 * entry into a one-line summary for display.
 */
namespace Belveza.Development
{
	/// <summary>
	/// The outcome of a single package synchronization.
	/// </summary>
	public enum NuGetSyncAction
	{
		Uploaded,
		Downloaded,
		SkippedUpToDate,
		Failed
	}

	/// <summary>
	/// One result entry.
	/// </summary>
	public class NuGetSyncResult
	{
		public string PackageId { get; set; }

		public string Version { get; set; }

		public NuGetSyncAction Action { get; set; }

		/// <summary>
		/// Starts as an empty string instead of null. ToString shows it only when Action is Failed.
		/// </summary>
		public string Error { get; set; } = "";

		public override string ToString()
		{
			return this.Action switch
			{
				NuGetSyncAction.Uploaded => this.PackageId + " " + this.Version + ": uploaded",
				NuGetSyncAction.Downloaded => this.PackageId + " " + this.Version + ": downloaded",
				NuGetSyncAction.SkippedUpToDate => this.PackageId + " " + this.Version + ": already up to date",
				NuGetSyncAction.Failed => $"{this.PackageId} {this.Version}: failed - {this.Error}",
				_ => this.PackageId + " " + this.Version
			};
		}
	}
}
