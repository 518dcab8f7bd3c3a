using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Belveza.Development.AI.Parsing
{
	/// <summary>
	/// Shared reading of the JSON-lines transcripts that Claude and Codex leave on disk: one file
	/// is one session, and every real user prompt in it starts a new prompt turn.
	/// </summary>
	public abstract class JsonlSessionParser : IAISessionParser, IAIPromptTurnParser
	{
		/// <summary>
		/// What one transcript holds once all its lines are read.
		/// </summary>
		protected sealed class Transcript
		{
			public string SessionId { get; set; }
			public string ProjectPath { get; set; }
			public string ThreadTitle { get; set; }
			public long InputTokens { get; set; }
			public long OutputTokens { get; set; }
			public long CacheReadTokens { get; set; }
			public long CacheWriteTokens { get; set; }
			/// <summary>Ids of replies whose usage is already counted.</summary>
			public HashSet<string> CountedMessages { get; } = new HashSet<string>();
			public List<TranscriptEvent> Events { get; } = new List<TranscriptEvent>();
		}

		/// <summary>
		/// One timestamped line: a user prompt (Prompt set) or anything that follows it.
		/// </summary>
		protected sealed class TranscriptEvent
		{
			public DateTimeOffset Time { get; set; }
			public string Prompt { get; set; }
			public List<string> Files { get; } = new List<string>();
			public List<string> Commands { get; } = new List<string>();
		}

		protected abstract AICodingProvider Provider { get; }

		/// <summary>Sub folder of the provider root that holds the transcripts.</summary>
		protected abstract string SessionFolder { get; }

		protected abstract string FilePattern { get; }

		/// <summary>Takes what one parsed line adds to the transcript.</summary>
		protected abstract void ReadLine(JsonElement line, DateTimeOffset? time, Transcript transcript);

		public IEnumerable<AIWorkSession> ParseSessions(string providerRootPath, string machineName, DateTime? startDate = null, DateTime? endDate = null)
		{
			var folder = Path.Combine(providerRootPath, SessionFolder);
			if (!Directory.Exists(folder)) yield break;

			foreach (var file in Directory.EnumerateFiles(folder, FilePattern, SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
			{
				var transcript = Read(file);
				if (transcript.Events.Count == 0) continue;

				var session = new AIWorkSession
				{
					Provider         = Provider,
					Machine          = machineName,
					SessionId        = transcript.SessionId ?? Path.GetFileNameWithoutExtension(file),
					ProjectPath      = transcript.ProjectPath ?? "",
					ThreadTitle      = GetTitle(transcript) ?? "",
					SourcePath       = file,
					StartTime        = transcript.Events.Min(e => e.Time),
					EndTime          = transcript.Events.Max(e => e.Time),
					InputTokens      = transcript.InputTokens,
					OutputTokens     = transcript.OutputTokens,
					CacheReadTokens  = transcript.CacheReadTokens,
					CacheWriteTokens = transcript.CacheWriteTokens,
				};

				// The dates are whole days, both inclusive, taken on the session start's own date.
				if (startDate.HasValue && session.StartTime.Date < startDate.Value.Date) continue;
				if (endDate.HasValue && session.StartTime.Date > endDate.Value.Date) continue;
				yield return session;
			}
		}

		public IEnumerable<AIPromptTurn> ParsePromptTurns(string sessionFile, string machineName)
		{
			var transcript = Read(sessionFile);
			var title = GetTitle(transcript);
			var turns = new List<AIPromptTurn>();
			AIPromptTurn current = null;

			foreach (var e in transcript.Events)
			{
				if (e.Prompt != null)
				{
					current = new AIPromptTurn
					{
						Provider          = Provider,
						Machine           = machineName,
						SessionSourcePath = sessionFile,
						ProjectPath       = transcript.ProjectPath ?? "",
						ThreadTitle       = title,
						TurnIndex         = turns.Count,
						UserPromptText    = e.Prompt,
						StartTime         = e.Time,
						EndTime           = e.Time,
					};
					turns.Add(current);
				}
				else if (current == null)
				{
					continue;
				}

				if (e.Time > current.EndTime) current.EndTime = e.Time;
				current.FilesTouched.AddRange(e.Files.Where(f => !current.FilesTouched.Contains(f)).Distinct());
				current.CommandsRun.AddRange(e.Commands);
			}

			return turns;
		}

		/// <summary>
		/// The transcript's own title, else its first prompt; null when it holds no prompt.
		/// </summary>
		private static string GetTitle(Transcript transcript)
			=> transcript.ThreadTitle ?? transcript.Events.Select(e => e.Prompt).FirstOrDefault(p => p != null);

		private Transcript Read(string file)
		{
			var transcript = new Transcript();
			foreach (var text in File.ReadLines(file))
			{
				if (string.IsNullOrWhiteSpace(text)) continue;

				JsonDocument document;
				try
				{
					document = JsonDocument.Parse(text);
				}
				catch (JsonException)
				{
					// A line cut off while the CLI was still writing is passed over.
					continue;
				}

				using (document)
				{
					var root = document.RootElement;
					if (root.ValueKind != JsonValueKind.Object) continue;
					DateTimeOffset? time = DateTimeOffset.TryParse(GetString(root, "timestamp"), out var t) ? t : null;
					ReadLine(root, time, transcript);
				}
			}
			return transcript;
		}

		protected static string GetString(JsonElement element, string name)
			=> element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

		protected static long GetLong(JsonElement element, string name)
			=> element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.TryGetInt64(out var number) ? number : 0;

		protected static JsonElement GetObject(JsonElement element, string name)
			=> element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : default;
	}
}
