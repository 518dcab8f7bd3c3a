/*
 * Points at one provider's cache folder and measures it. Total bytes and file count both come from
 * a recursive walk that skips directories it cannot read instead of failing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Belveza.Development.AI;

public class AICacheReference
{
	public AICodingProvider Provider { get; }

	public string RootPath { get; }

	/// <summary>
	/// Checked against the disk on every access, not cached.
	/// </summary>
	public bool Exists => Directory.Exists(RootPath);

	public AICacheReference(AICodingProvider provider, string rootPath)
	{
		Provider = provider;
		RootPath = rootPath;
	}

	public long GetSizeInBytes()
	{
		if (!Exists)
		{
			return 0L;
		}
		return EnumerateFilesSafe(new DirectoryInfo(RootPath)).Sum((FileInfo f) => f.Length);
	}

	public int GetFileCount()
	{
		if (!Exists)
		{
			return 0;
		}
		return EnumerateFilesSafe(new DirectoryInfo(RootPath)).Count();
	}

	/// <summary>
	/// Lazy depth-first iterator. The arrays are fetched inside try blocks and yielded afterwards
	/// because C# forbids yield return in a try block that has a catch. If listing subdirectories
	/// fails, the files already yielded for this level still count, but that level's subtree is
	/// dropped.
	/// </summary>
	private static IEnumerable<FileInfo> EnumerateFilesSafe(DirectoryInfo di)
	{
		FileInfo[] files;
		try
		{
			files = di.GetFiles();
		}
		catch (UnauthorizedAccessException)
		{
			yield break;
		}
		catch (DirectoryNotFoundException)
		{
			yield break;
		}
		foreach (FileInfo file in files)
		{
			yield return file;
		}
		DirectoryInfo[] subDirs;
		try
		{
			subDirs = di.GetDirectories();
		}
		catch (UnauthorizedAccessException)
		{
			yield break;
		}
		catch (DirectoryNotFoundException)
		{
			yield break;
		}
		foreach (DirectoryInfo subDir in subDirs)
		{
			foreach (FileInfo subFile in EnumerateFilesSafe(subDir))
			{
				yield return subFile;
			}
		}
	}

	public override string ToString()
	{
		return Provider.ToString() + ": " + RootPath;
	}
}
