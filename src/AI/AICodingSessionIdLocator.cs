/*
 * Finds the session id that a Claude or Codex CLI created for a working directory after a given
 * launch time, by polling the provider's cache folder every 3 seconds. Claude transcripts under
 * projects and Codex rollout files under sessions are scanned newest first among those written
 * since launch, and the first whose recorded working directory matches wins. Failures,
 * cancellation and timeout all end in null rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Belveza.Development.AI;

public static class AICodingSessionIdLocator
{
	public static async Task<string> TryDetectNewSessionIdAsync(AICodingProvider provider, string workingDirectory, DateTime launchedAfterUtc, TimeSpan timeout, CancellationToken cancellationToken = default(CancellationToken))
	{
		if (provider != AICodingProvider.Claude && provider != AICodingProvider.Codex)
		{
			return null;
		}
		if (string.IsNullOrWhiteSpace(workingDirectory))
		{
			return null;
		}
		string providerRoot = AICacheLocator.GetCacheRootPath(provider);
		// The deadline counts from launch, not from this call. launchedAfterUtc is compared with
		// File.GetLastWriteTimeUtc values, so it must be in UTC.
		DateTime deadlineUtc = launchedAfterUtc.Add(timeout);
		while (DateTime.UtcNow < deadlineUtc)
		{
			if (cancellationToken.IsCancellationRequested)
			{
				return null;
			}
			string sessionId = ((provider == AICodingProvider.Claude) ? TryFindClaudeSessionId(providerRoot, workingDirectory, launchedAfterUtc) : TryFindCodexSessionId(providerRoot, workingDirectory, launchedAfterUtc));
			if (!string.IsNullOrWhiteSpace(sessionId))
			{
				return sessionId;
			}
			try
			{
				await Task.Delay(TimeSpan.FromSeconds(3.0), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			}
			catch (OperationCanceledException)
			{
				return null;
			}
		}
		return null;
	}

	private static string TryFindClaudeSessionId(string providerRoot, string workingDirectory, DateTime launchedAfterUtc)
	{
		string projectsRoot = Path.Combine(providerRoot, "projects");
		if (!Directory.Exists(projectsRoot))
		{
			return null;
		}
		// Only the first non-blank line of each transcript is checked for a cwd; the session id is
		// the file name without .jsonl.
		string transcript = (from path in Directory.EnumerateFiles(projectsRoot, "*.jsonl", SearchOption.AllDirectories)
			where File.GetLastWriteTimeUtc(path) >= launchedAfterUtc
			orderby File.GetLastWriteTimeUtc(path)
				descending
			select path).FirstOrDefault((string path) => FileCwdMatches(path, workingDirectory, "cwd"));
		if (transcript == null)
		{
			return null;
		}
		return Path.GetFileNameWithoutExtension(transcript);
	}

	private static string TryFindCodexSessionId(string providerRoot, string workingDirectory, DateTime launchedAfterUtc)
	{
		string sessionsRoot = Path.Combine(providerRoot, "sessions");
		if (!Directory.Exists(sessionsRoot))
		{
			return null;
		}
		IEnumerable<string> candidates = from path in Directory.EnumerateFiles(sessionsRoot, "rollout-*.jsonl", SearchOption.AllDirectories)
			where File.GetLastWriteTimeUtc(path) >= launchedAfterUtc
			orderby File.GetLastWriteTimeUtc(path)
				descending
			select path;
		foreach (string candidate in candidates)
		{
			(string Id, string Cwd) tuple = ReadCodexSessionMeta(candidate);
			string sessionId = tuple.Id;
			string cwd = tuple.Cwd;
			if (!string.IsNullOrWhiteSpace(cwd) && PathsMatch(cwd, workingDirectory))
			{
				if (!string.IsNullOrWhiteSpace(sessionId))
				{
					return sessionId;
				}
				return Path.GetFileNameWithoutExtension(candidate);
			}
		}
		return null;
	}

	private static bool FileCwdMatches(string path, string workingDirectory, string cwdPropertyName)
	{
		// Any read or JSON error counts as no match.
		try
		{
			foreach (string line in File.ReadLines(path))
			{
				if (string.IsNullOrWhiteSpace(line))
				{
					continue;
				}
				using JsonDocument document = JsonDocument.Parse(line);
				if (document.RootElement.TryGetProperty(cwdPropertyName, out var cwdElement) && cwdElement.ValueKind == JsonValueKind.String && PathsMatch(cwdElement.GetString(), workingDirectory))
				{
					return true;
				}
				// Stops after the first non-blank line whether or not it has the property.
				break;
			}
		}
		catch
		{
		}
		return false;
	}

	private static (string Id, string Cwd) ReadCodexSessionMeta(string path)
	{
		try
		{
			// Unlike the Claude check, a blank first line is not skipped, so such a file yields no
			// metadata.
			string firstLine = File.ReadLines(path).FirstOrDefault();
			if (string.IsNullOrWhiteSpace(firstLine))
			{
				return (Id: null, Cwd: null);
			}
			using JsonDocument document = JsonDocument.Parse(firstLine);
			JsonElement root = document.RootElement;
			if (!root.TryGetProperty("payload", out var payload))
			{
				return (Id: null, Cwd: null);
			}
			string id = ((payload.TryGetProperty("id", out var idElement) && idElement.ValueKind == JsonValueKind.String) ? idElement.GetString() : null);
			string cwd = ((payload.TryGetProperty("cwd", out var cwdElement) && cwdElement.ValueKind == JsonValueKind.String) ? cwdElement.GetString() : null);
			return (Id: id, Cwd: cwd);
		}
		catch
		{
			return (Id: null, Cwd: null);
		}
	}

	private static bool PathsMatch(string a, string b)
	{
		if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
		{
			return false;
		}
		// Trailing separators are trimmed and case is ignored, so C:\Repo\ matches c:\repo.
		// C:/Repo and C:\Repo still differ, because inner separators are compared as written.
		return string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
	}
}
