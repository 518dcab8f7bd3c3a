using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Belveza.Development.AI.Parsing
{
	/// <summary>
	/// Reads Codex rollouts: <c>.codex/sessions/YYYY/MM/DD/rollout-*.jsonl</c>, whose first line is a
	/// <c>session_meta</c> record, followed by <c>response_item</c> and <c>event_msg</c> records.
	/// </summary>
	public class CodexSessionParser : JsonlSessionParser
	{
		private static readonly Regex s_patchFile = new Regex(@"^\*\*\* (?:Add|Update|Delete) File: (.+?)\s*$", RegexOptions.Multiline);

		protected override AICodingProvider Provider => AICodingProvider.Codex;

		protected override string SessionFolder => "sessions";

		protected override string FilePattern => "rollout-*.jsonl";

		protected override void ReadLine(JsonElement line, DateTimeOffset? time, Transcript transcript)
		{
			var type = GetString(line, "type");
			var payload = GetObject(line, "payload");
			if (type == "session_meta")
			{
				transcript.SessionId ??= GetString(payload, "id");
				transcript.ProjectPath ??= GetString(payload, "cwd");
			}
			else if (type == "event_msg" && GetString(payload, "type") == "token_count")
			{
				// Each count carries the running total of the session, so the last one wins.
				var total = GetObject(GetObject(payload, "info"), "total_token_usage");
				if (total.ValueKind == JsonValueKind.Object)
				{
					transcript.InputTokens = GetLong(total, "input_tokens");
					transcript.OutputTokens = GetLong(total, "output_tokens");
					transcript.CacheReadTokens = GetLong(total, "cached_input_tokens");
				}
			}
			if (!time.HasValue) return;

			var e = new TranscriptEvent { Time = time.Value };
			if (type == "response_item")
			{
				switch (GetString(payload, "type"))
				{
					case "message" when GetString(payload, "role") == "user":
						// The CLI's own context blocks (<environment_context>, <user_instructions>) are
						// sent as user messages too.
						var content = GetObject(payload, "content");
						var text = content.ValueKind != JsonValueKind.Array ? null : string.Join(Environment.NewLine,
							content.EnumerateArray().Select(c => GetString(c, "text")).Where(t => !string.IsNullOrWhiteSpace(t)));
						if (!string.IsNullOrWhiteSpace(text) && !text.TrimStart().StartsWith("<")) e.Prompt = text;
						break;
					case "function_call":
						var arguments = GetString(payload, "arguments") ?? "";
						AddPatchedFiles(arguments, e);
						try
						{
							using var document = JsonDocument.Parse(arguments);
							var command = GetObject(document.RootElement, "command");
							if (command.ValueKind == JsonValueKind.Array)
								e.Commands.Add(string.Join(" ", command.EnumerateArray().Select(c => c.ToString())));
							else if (command.ValueKind == JsonValueKind.String)
								e.Commands.Add(command.GetString());
						}
						catch (JsonException)
						{
						}
						break;
					case "custom_tool_call":
						AddPatchedFiles(GetString(payload, "input") ?? "", e);
						break;
				}
			}
			transcript.Events.Add(e);
		}

		/// <summary>
		/// apply_patch names each file it adds, changes or deletes on a line of its own.
		/// </summary>
		private static void AddPatchedFiles(string patch, TranscriptEvent e)
		{
			foreach (Match match in s_patchFile.Matches(patch.Replace("\\n", "\n")))
			{
				e.Files.Add(match.Groups[1].Value);
			}
		}
	}
}
