/*
 * Copies each AI provider's on-disk cache into either a timestamped zip archive or a per-provider
 * folder under a destination directory. Export hands each provider to ExportToZip or
 * ExportToDirectory. Both resolve the cache root through AICacheLocator and throw when it is
 * missing. Both count files that could not be read because they were locked or access was denied,
 * report progress through the optional callback, and return an AICacheExportResult. Directory
 * copies recurse through CopyDirectory, which shares the counters by reference; zip entries take
 * relative names from GetRelativePath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Belveza.Development.AI;

public static class AICacheExporter
{
	public static List<AICacheExportResult> Export(IEnumerable<AICodingProvider> providers, string destinationDirectory, AICacheExportFormat format, ProgressCallback progressCallback = null)
	{
		List<AICacheExportResult> list = new List<AICacheExportResult>();
		foreach (AICodingProvider provider in providers)
		{
			// Any format other than Zip falls through to a plain directory copy. If one provider's
			// cache is missing, the exception ends the loop and no list is returned, so results
			// for providers already exported are not handed back.
			list.Add(format == AICacheExportFormat.Zip ? ExportToZip(provider, destinationDirectory, progressCallback) : ExportToDirectory(provider, destinationDirectory, progressCallback));
		}
		return list;
	}

	public static AICacheExportResult ExportToZip(AICodingProvider provider, string destinationDirectory, ProgressCallback progressCallback = null)
	{
		AICacheReference cacheReference = AICacheLocator.Locate(provider);
		if (!cacheReference.Exists)
		{
			throw new DirectoryNotFoundException("Cache directory not found for " + provider.ToString() + ": " + cacheReference.RootPath);
		}
		Directory.CreateDirectory(destinationDirectory);
		// The name follows the pattern <Provider>Cache_yyyyMMdd_HHmmss.zip in local time.
		// FileMode.Create below overwrites an archive made for the same provider within the same
		// second.
		string destinationPath = Path.Combine(destinationDirectory, provider.ToString() + "Cache_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip");
		string rootPath = cacheReference.RootPath;
		int copied = 0;
		int skipped = 0;
		progressCallback?.Invoke(null, "Exporting " + provider.ToString() + " cache to " + destinationPath);
		using (FileStream stream = new FileStream(destinationPath, FileMode.Create))
		using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create))
		{
			// Only the per-file archive step is guarded; an error raised while enumerating
			// directories is not caught here and leaves the method.
			foreach (string item in Directory.EnumerateFiles(rootPath, "*.*", SearchOption.AllDirectories))
			{
				string entryName = GetRelativePath(rootPath, item);
				try
				{
					archive.CreateEntryFromFile(item, entryName, CompressionLevel.Optimal);
					copied++;
				}
				catch (IOException)
				{
					skipped++;
					progressCallback?.Invoke(null, "Skipped locked file: " + entryName);
				}
				catch (UnauthorizedAccessException)
				{
					skipped++;
					progressCallback?.Invoke(null, "Skipped inaccessible file: " + entryName);
				}
			}
		}
		progressCallback?.Invoke(null, "Exported " + provider.ToString() + " cache: " + copied + " files (" + skipped + " skipped).");
		return new AICacheExportResult(provider, rootPath, destinationPath, copied, skipped);
	}

	public static AICacheExportResult ExportToDirectory(AICodingProvider provider, string destinationDirectory, ProgressCallback progressCallback = null)
	{
		AICacheReference cacheReference = AICacheLocator.Locate(provider);
		if (!cacheReference.Exists)
		{
			throw new DirectoryNotFoundException("Cache directory not found for " + provider.ToString() + ": " + cacheReference.RootPath);
		}
		string rootPath = cacheReference.RootPath;
		// Unlike the zip export, the folder is named only after the provider. Repeated exports
		// therefore write into the same folder and overwrite files with the same name, and files
		// no longer in the cache stay behind.
		string dest = Path.Combine(destinationDirectory, provider.ToString());
		int copied = 0;
		int skipped = 0;
		progressCallback?.Invoke(null, "Exporting " + provider.ToString() + " cache to " + dest);
		CopyDirectory(rootPath, dest, ref copied, ref skipped, progressCallback);
		progressCallback?.Invoke(null, "Exported " + provider.ToString() + " cache: " + copied + " files (" + skipped + " skipped).");
		return new AICacheExportResult(provider, rootPath, dest, copied, skipped);
	}

	/// <summary>
	/// Copies the files of one level, then recurses into each subdirectory with a mirrored
	/// destination path. copied and skipped are passed by reference so the totals add up across the
	/// whole tree.
	/// </summary>
	private static void CopyDirectory(string sourceDir, string destDir, ref int copied, ref int skipped, ProgressCallback progressCallback)
	{
		Directory.CreateDirectory(destDir);
		string[] files = Directory.GetFiles(sourceDir);
		foreach (string sourceFile in files)
		{
			string destFile = Path.Combine(destDir, Path.GetFileName(sourceFile));
			try
			{
				File.Copy(sourceFile, destFile, overwrite: true);
				copied++;
			}
			catch (IOException)
			{
				skipped++;
				progressCallback?.Invoke(null, "Skipped locked file: " + sourceFile);
			}
			catch (UnauthorizedAccessException)
			{
				skipped++;
				progressCallback?.Invoke(null, "Skipped inaccessible file: " + sourceFile);
			}
		}
		string[] directories = Directory.GetDirectories(sourceDir);
		foreach (string subDir in directories)
		{
			CopyDirectory(subDir, Path.Combine(destDir, Path.GetFileName(subDir)), ref copied, ref skipped, progressCallback);
		}
	}

	private static string GetRelativePath(string rootPath, string filePath)
	{
		string basePath = EnsureTrailingDirectorySeparator(Path.GetFullPath(rootPath));
		string fullPath = Path.GetFullPath(filePath);
		// The base must end with a separator, or the Uri would treat its last segment as a file
		// and the result would start with that folder's name. MakeRelativeUri yields forward
		// slashes and escapes, and the escapes are undone: root C:\Cache and file C:\Cache\sub
		// dir\a.json give the entry name sub dir/a.json.
		return Uri.UnescapeDataString(new Uri(basePath).MakeRelativeUri(new Uri(fullPath)).ToString());
	}

	private static string EnsureTrailingDirectorySeparator(string path)
	{
		if (path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) || path.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
		{
			return path;
		}
		return path + Path.DirectorySeparatorChar;
	}
}
