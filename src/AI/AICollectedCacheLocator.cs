/*
 * Resolves caches gathered from several machines under a collection root laid out as
 * root\machine\provider-folder. It returns AICacheReference objects in the same way that
 * AICacheLocator does for the local profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Belveza.Development.AI;

public static class AICollectedCacheLocator
{
	public const string DefaultCollectionRoot = "C:\\AI\\AICaches";

	public static List<string> GetMachineNames(string collectionRoot = "C:\\AI\\AICaches")
	{
		if (!Directory.Exists(collectionRoot))
		{
			return new List<string>();
		}
		// Each immediate subdirectory of the root is taken as a machine name, sorted
		// case-insensitively; a missing root gives an empty list.
		return Directory.GetDirectories(collectionRoot).Select(Path.GetFileName)
			.OrderBy((string name) => name, StringComparer.OrdinalIgnoreCase)
			.ToList();
	}

	public static string GetProviderSubfolder(AICodingProvider provider)
	{
		// Unlike the profile layout, the OpenCode folder here is plain opencode rather than
		// .local\share\opencode. Enum values without a case throw.
		return provider switch
		{
			AICodingProvider.Claude => ".claude",
			AICodingProvider.Codex => ".codex",
			AICodingProvider.Gemini => ".gemini",
			AICodingProvider.OpenCode => "opencode",
			AICodingProvider.Copilot => ".copilot",
			_ => throw new ArgumentOutOfRangeException("provider", provider, null),
		};
	}

	public static AICacheReference Locate(AICodingProvider provider, string machineName, string collectionRoot = "C:\\AI\\AICaches")
	{
		// No existence check is made; for example, root C:\AI\AICaches, machine PC1 and Codex give
		// C:\AI\AICaches\PC1\.codex.
		string rootPath = Path.Combine(collectionRoot, machineName, GetProviderSubfolder(provider));
		return new AICacheReference(provider, rootPath);
	}

	public static List<AICacheReference> LocateAllForMachine(string machineName, string collectionRoot = "C:\\AI\\AICaches")
	{
		List<AICacheReference> list = new List<AICacheReference>();
		foreach (AICodingProvider value in Enum.GetValues(typeof(AICodingProvider)))
		{
			list.Add(Locate(value, machineName, collectionRoot));
		}
		return list;
	}
}
