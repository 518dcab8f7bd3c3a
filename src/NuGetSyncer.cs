using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Belveza.Development
{
	/// <summary>
	/// Keeps one local package folder in step with one server; each call rescans the folder, so
	/// nothing found on disk is kept between calls.
	/// </summary>
	public class NuGetSyncer
	{
		#region fields

		private readonly string m_localPath;
		private readonly NuGetClient m_client;

		#endregion fields

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="localPath">Local source directory of the symbols</param>
		/// <param name="serverUrl">URL of the NuGet server that also serves the symbols</param>
		/// <param name="apiKey">Optional API key for the NuGet connection</param>
		public NuGetSyncer(string localPath, string serverUrl, string apiKey = null)
		{
			// Whitespace-only paths are rejected here because the folder is created on every call
			// and a blank path could not be combined into package file names.
			if (string.IsNullOrWhiteSpace(localPath))
				throw new ArgumentException("Local NuGet path must be specified.", nameof(localPath));

			m_localPath = localPath;

			m_client = new NuGetClient(serverUrl, apiKey);
		}

		/// <summary>
		/// Returns the packages that would be uploaded when synchronizing, i.e. the operation not being limited to packages that are missing on the server.
		/// Useful for asking the user which of the candidates to actually transfer.
		/// </summary>
		/// <param name="latestVersionOnly">True to restrict to the latest version of each local package, false to include every version found locally.</param>
		/// <param name="packageMask">Optional ";"-separated list of name masks (i.e. "SDK.*;DocQMP.*") to restrict the synchronization to matching packages only.</param>
		public List<NuPackage> GetUploadCandidates(bool latestVersionOnly = true, string packageMask = null)
		{
			// Created so that a first run against a missing folder lists nothing instead of
			// failing in the finder.
			Directory.CreateDirectory(m_localPath);

			NuPackageFinder finder = new NuPackageFinder(m_localPath);
			finder.Refresh();

			// Sorted by name only, so versions of one package keep the finder's order when
			// latestVersionOnly is false.
			return FilterUploadCandidates(finder, latestVersionOnly, NuGetSyncMaskFilter.CreatePatterns(packageMask)).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
		}

		/// <summary>
		/// Synchronizes the local folder with the packages available on the server.
		/// Upload: local packages that are missing on the server will be uploaded (by default latest version only).<br/>
		/// Download: packages available on the server (by default latest versions) that are missing locally will be downloaded.<br/>
		/// The selection of packages to transfer may be limited by a mask.
		/// </summary>
		/// <param name="upload">True to upload missing packages.</param>
		/// <param name="download">True to download missing packages.</param>
		/// <param name="latestVersionOnly">True to restrict the operation to the latest version of each package, false to include every version found locally / available on the server.</param>
		/// <param name="packageMask">Optional ";"-separated list of name masks (i.e. "SDK.*;DocQMP.*") to restrict the synchronization to matching packages only.</param>
		/// <param name="uploadCandidatePaths">Optional list of full paths of the local packages to upload (as previously reported by <see cref="GetUploadCandidates"/>).<para>When specified then only the local packages which are reported via this list will be taken into account when uploading, so the user may deselect some of the candidates.</para></param>
		/// <param name="progressCallback">Optional progress callback.</param>
		/// <param name="cancellationToken">Cancellation token.</param>
		public List<NuGetSyncResult> Sync(bool upload, bool download, bool latestVersionOnly = true, string packageMask = null, IReadOnlyCollection<string> uploadCandidatePaths = null, Action<string> progressCallback = null, CancellationToken cancellationToken = default)
		{
			List<NuGetSyncResult> result = new List<NuGetSyncResult>();

			Directory.CreateDirectory(m_localPath);

			NuPackageFinder finder = new NuPackageFinder(m_localPath);
			finder.Refresh();

			// An empty or null mask gives an empty array, which matches every package.
			Regex[] maskPatterns = NuGetSyncMaskFilter.CreatePatterns(packageMask);

			// Uploads run before downloads, so a package just pushed is not downloaded again even
			// if it now shows on the server, because the local folder is not rescanned.
			if (upload)
				result.AddRange(this.SyncUpload(finder, latestVersionOnly, maskPatterns, uploadCandidatePaths, progressCallback, cancellationToken));

			if (download)
				result.AddRange(this.SyncDownload(finder, latestVersionOnly, maskPatterns, progressCallback, cancellationToken));

			return result;
		}

		private static IEnumerable<NuPackage> FilterUploadCandidates(NuPackageFinder finder, bool latestVersionOnly, Regex[] maskPatterns)
		{
			// Masks are matched against the file name, for example "SDK.12.0.166.nupkg", not the
			// bare package id, so a mask "SDK" alone matches nothing; "SDK.*" is needed.
			IEnumerable<NuPackage> packages = finder.PackageList.Where(p => !string.IsNullOrWhiteSpace(p.Name) && !string.IsNullOrWhiteSpace(p.Version)).Where(p => NuGetSyncMaskFilter.Matches(Path.GetFileName(p.FullName), maskPatterns));

			if (latestVersionOnly)
			{
				// Names are grouped case-insensitively, so "Sdk" and "SDK" count as one package
				// and only the highest version of both survives.
				packages = packages
					.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
					.Select(g => g.OrderByDescending(p => p.Version, NuGetVersionComparer.Instance).First());
			}

			return packages;
		}

		private List<NuGetSyncResult> SyncUpload(NuPackageFinder finder, bool latestVersionOnly, Regex[] maskPatterns, IReadOnlyCollection<string> candidatePaths, Action<string> progress, CancellationToken cancellationToken)
		{
			List<NuGetSyncResult> result = new List<NuGetSyncResult>();

			IEnumerable<NuPackage> localPackages = FilterUploadCandidates(finder, latestVersionOnly, maskPatterns);

			//limit to the explicitly selected candidates (i.e. as presented to the user) if provided
			if (candidatePaths != null)
			{
				// Paths are compared case-insensitively and must equal the FullName exactly; a
				// relative or differently normalised path silently drops the package.
				HashSet<string> allowed = new HashSet<string>(candidatePaths, StringComparer.OrdinalIgnoreCase);
				localPackages = localPackages.Where(p => allowed.Contains(p.FullName));
			}

			foreach (NuPackage package in localPackages)
			{
				// Cancellation throws out of the loop, discarding the results gathered so far
				// instead of returning them.
				cancellationToken.ThrowIfCancellationRequested();

				try
				{
					progress?.Invoke($"Checking {package.Name} {package.Version} on server...");

					// One server query per local package; the version string is compared as text,
					// so "1.0" and "1.0.0" count as different versions.
					List<NuGetServerPackageVersion> serverVersions = m_client.ListVersions(package.Name);
					bool existsOnServer = serverVersions.Any(v => string.Equals(v.Version, package.Version, StringComparison.OrdinalIgnoreCase));

					if (existsOnServer)
					{
						result.Add(new NuGetSyncResult
						{
							PackageId = package.Name,
							Version = package.Version,
							Action = NuGetSyncAction.SkippedUpToDate
						});
						continue;
					}

					progress?.Invoke($"Uploading {package.Name} {package.Version}...");
					m_client.PushPackage(package.FullName);

					result.Add(new NuGetSyncResult
					{
						PackageId = package.Name,
						Version = package.Version,
						Action = NuGetSyncAction.Uploaded
					});
				}
				catch (Exception ex)
				{
					// A failure of one package is recorded and the loop goes on, so the caller
					// must check the results for Failed entries.
					result.Add(new NuGetSyncResult
					{
						PackageId = package.Name,
						Version = package.Version,
						Action = NuGetSyncAction.Failed,
						Error = ex.Message
					});
				}
			}

			return result;
		}

		private List<NuGetSyncResult> SyncDownload(NuPackageFinder finder, bool latestVersionOnly, Regex[] maskPatterns, Action<string> progress, CancellationToken cancellationToken)
		{
			var result = new List<NuGetSyncResult>();

			// get the set of packages available on the server (latest version of each)
			progress?.Invoke("Fetching package list from server...");
			// Cancellation is not checked before this call, so it always runs once a download is
			// requested.
			List<NuGetServerPackageVersion> allPackages = m_client.ListLatestPackages();

			// by default only the latest version of each package is relevant for download, optionally iterate over all versions of each package
			List<NuGetServerPackageVersion> serverPackages;

			if (latestVersionOnly)
			{
				serverPackages = allPackages;
			}
			else
			{
				serverPackages = new List<NuGetServerPackageVersion>();
				// Ids are de-duplicated case-insensitively before asking for their versions, one
				// server request per id.
				foreach (string id in allPackages.Select(p => p.Id).Distinct(StringComparer.OrdinalIgnoreCase))
				{
					cancellationToken.ThrowIfCancellationRequested();

					progress?.Invoke("Fetching versions of " + id + " from server...");

					// Cancelling here throws before any download, losing every result of this
					// method.
					serverPackages.AddRange(m_client.ListVersions(id));
				}
			}

			//limit to the explicitly selected masks, if provided
			serverPackages = serverPackages
				.Where(t => NuGetSyncMaskFilter.Matches(t.Id + "." + t.Version + ".nupkg", maskPatterns))
				.ToList();

			// for each required package-revision, check whether it is already present locally; if not download it
			foreach (NuGetServerPackageVersion pkg in serverPackages)
			{
				cancellationToken.ThrowIfCancellationRequested();

				// The key has the form "Id|Version", for example "SDK|12.0.166"; it must be built
				// exactly as the finder builds its keys, or every package looks missing and is
				// downloaded again.
				string key = pkg.Id + "|" + pkg.Version;

				if (finder.Packages.ContainsKey(key))
				{
					result.Add(new NuGetSyncResult { PackageId = pkg.Id, Version = pkg.Version, Action = NuGetSyncAction.SkippedUpToDate });
					continue;
				}

				try
				{
					progress?.Invoke($"Downloading {pkg.Id} {pkg.Version}...");

					// The file is named Id.Version.nupkg directly in the local folder, so an
					// existing file of that name is handed to the download as its destination.
					string destination = Path.Combine(m_localPath, pkg.Id + "." + pkg.Version + ".nupkg");
					m_client.DownloadPackage(pkg.Id, pkg.Version, destination);

					result.Add(new NuGetSyncResult { PackageId = pkg.Id, Version = pkg.Version, Action = NuGetSyncAction.Downloaded });
				}
				catch (Exception ex)
				{
					result.Add(new NuGetSyncResult { PackageId = pkg.Id, Version = pkg.Version, Action = NuGetSyncAction.Failed, Error = ex.Message });
				}
			}

			return result;
		}
	}

	/// <summary>
	/// Creates and applies name masks, i.e. a (";"-separated) list of package names; every mask may contain the wildcards "*" and "?" so patterns like "SDK.*;DocQMP.*" can be used to restrict a synchronization to matching package names only.
	/// </summary>
	public static class NuGetSyncMaskFilter
	{
		/// <summary>
		/// Converts the mask into case insensitive patterns that must match the whole file name (i.e. "SDK.12.0.166.nupkg").
		/// </summary>
		public static Regex[] CreatePatterns(string mask)
		{
			// Null, empty or blank masks mean no restriction.
			if (string.IsNullOrWhiteSpace(mask))
				return Array.Empty<Regex>();

			return mask
				.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(p => p.Trim())
				.Where(p => p.Length > 0)
				.Select(p => new Regex("^" + Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
				.ToArray();
		}

		public static bool Matches(string fileName, Regex[] patterns)
		{
			// No patterns means every name matches.
			return patterns == null || patterns.Length == 0 || patterns.Any(p => p.IsMatch(fileName));
		}
	}
}
