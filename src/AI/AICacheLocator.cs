/*
 * Maps each provider to its cache folder under a user profile and wraps that path in an
 * AICacheReference; the one-argument overload uses the current user's profile.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Belveza.Development.AI;

public static class AICacheLocator
{
	public static string GetCacheRootPath(AICodingProvider provider)
	{
		return GetCacheRootPath(provider, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
	}

	public static string GetCacheRootPath(AICodingProvider provider, string userProfilePath)
	{
		return provider switch
		{
			AICodingProvider.Claude => Path.Combine(userProfilePath, ".claude"),
			AICodingProvider.Codex => Path.Combine(userProfilePath, ".codex"),
			AICodingProvider.Gemini => Path.Combine(userProfilePath, ".gemini"),
			AICodingProvider.OpenCode => Path.Combine(userProfilePath, ".local", "share", "opencode"),
			AICodingProvider.Copilot => Path.Combine(userProfilePath, ".copilot"),
			_ => throw new ArgumentOutOfRangeException("provider", provider, null),
		};
	}

	public static AICacheReference Locate(AICodingProvider provider)
	{
		return new AICacheReference(provider, GetCacheRootPath(provider));
	}

	public static List<AICacheReference> LocateAll()
	{
		List<AICacheReference> list = new List<AICacheReference>();
		// Adds one reference per declared enum value, whether or not its folder exists.
		foreach (AICodingProvider value in Enum.GetValues(typeof(AICodingProvider)))
		{
			list.Add(Locate(value));
		}
		return list;
	}
}
