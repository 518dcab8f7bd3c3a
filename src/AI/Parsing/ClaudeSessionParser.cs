using System;
using System.Linq;
using System.Text.Json;

namespace Belveza.Development.AI.Parsing
{
	/// <summary>
	/// Reads Claude Code transcripts: <c>.claude/projects/&lt;folder&gt;/&lt;sessionId&gt;.jsonl</c>,
	/// one JSON object a line with <c>type</c> user, assistant or summary.
	/// </summary>
	public class ClaudeSessionParser : JsonlSessionParser
	{
		protected override AICodingProvider Provider => AICodingProvider.Claude;

		protected override string SessionFolder => "projects";

		protected override string FilePattern => "*.jsonl";

		protected override void ReadLine(JsonElement line, DateTimeOffset? time, Transcript transcript)
		{
			var type = GetString(line, "type");
			if (type == "summary")
			{
				transcript.ThreadTitle ??= GetString(line, "summary");
				return;
			}
			if (!time.HasValue || (type != "user" && type != "assistant")) return;

			transcript.SessionId ??= GetString(line, "sessionId");
			transcript.ProjectPath ??= GetString(line, "cwd");

			var e = new TranscriptEvent { Time = time.Value };
			var message = GetObject(line, "message");
			var content = GetObject(message, "content");
			if (type == "user")
			{
				// Tool results come back as user lines too; meta lines are the CLI's own.
				var isMeta = line.TryGetProperty("isMeta", out var meta) && meta.ValueKind == JsonValueKind.True;
				if (!isMeta) e.Prompt = GetPromptText(content);
			}
			else
			{
				var usage = GetObject(message, "usage");
				// Claude writes one line per content block of a reply, each repeating the reply's usage.
				if (usage.ValueKind == JsonValueKind.Object && transcript.CountedMessages.Add(GetString(message, "id") ?? Guid.NewGuid().ToString()))
				{
					transcript.InputTokens += GetLong(usage, "input_tokens");
					transcript.OutputTokens += GetLong(usage, "output_tokens");
					transcript.CacheReadTokens += GetLong(usage, "cache_read_input_tokens");
					transcript.CacheWriteTokens += GetLong(usage, "cache_creation_input_tokens");
				}
				if (content.ValueKind == JsonValueKind.Array)
				{
					foreach (var block in content.EnumerateArray().Where(b => GetString(b, "type") == "tool_use"))
					{
						var input = GetObject(block, "input");
						var file = GetString(input, "file_path") ?? GetString(input, "notebook_path");
						if (file != null) e.Files.Add(file);
						if (GetString(block, "name") == "Bash" && GetString(input, "command") is string command) e.Commands.Add(command);
					}
				}
			}
			transcript.Events.Add(e);
		}

		/// <summary>
		/// The text of a typed prompt, or null for a line that only carries tool results.
		/// </summary>
		private static string GetPromptText(JsonElement content)
		{
			if (content.ValueKind == JsonValueKind.String)
			{
				return string.IsNullOrWhiteSpace(content.GetString()) ? null : content.GetString();
			}
			if (content.ValueKind != JsonValueKind.Array) return null;

			var blocks = content.EnumerateArray().ToList();
			if (blocks.Any(b => GetString(b, "type") == "tool_result")) return null;
			var text = string.Join(Environment.NewLine, blocks.Select(b => GetString(b, "text")).Where(t => !string.IsNullOrWhiteSpace(t)));
			return text.Length == 0 ? null : text;
		}
	}
}
