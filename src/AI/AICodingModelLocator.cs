/*
 * Lists the model names a provider's CLI mentions. Each provider has a fixed command, mostly
 * --help, and a parser chosen per provider scrapes its combined output.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace Belveza.Development.AI;

public static class AICodingModelLocator
{
	public static string[] Locate(AICodingProvider provider)
	{
		string executable;
		string arguments;
		switch (provider)
		{
		case AICodingProvider.Claude:
			executable = "claude";
			arguments = "--help";
			break;
		case AICodingProvider.Codex:
			executable = "codex";
			arguments = "--help";
			break;
		case AICodingProvider.Gemini:
			executable = "gemini";
			arguments = "--help";
			break;
		case AICodingProvider.OpenCode:
			executable = "opencode";
			arguments = "models";
			break;
		case AICodingProvider.Copilot:
			executable = "copilot";
			arguments = "--help";
			break;
		default:
			// Unknown providers yield an empty array without running anything.
			return Array.Empty<string>();
		}
		string output = RunCli(executable, arguments);
		return (provider == AICodingProvider.OpenCode) ? ParseOpenCodeModels(output) : ParseHelpModels(output);
	}

	private static string RunCli(string executable, string arguments)
	{
		ProcessStartInfo startInfo = new ProcessStartInfo
		{
			FileName = "cmd.exe",
			Arguments = "/c " + executable + " " + arguments,
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true
		};
		using Process process = Process.Start(startInfo);
		// Both streams are read to the end before the 10-second wait, so that wait starts only
		// after the output has closed. Output and error text are returned joined by a newline.
		string standardOutput = process.StandardOutput.ReadToEnd();
		string standardError = process.StandardError.ReadToEnd();
		if (!process.WaitForExit(10000))
		{
			process.Kill();
		}
		return standardOutput + Environment.NewLine + standardError;
	}

	private static string[] ParseOpenCodeModels(string output)
	{
		// Keeps trimmed lines that contain a slash and no space: openai/gpt-4o is kept, while
		// Available models: is dropped. Duplicates that differ only by case are merged, and the
		// list is sorted case-insensitively.
		return Lines(output).Select((string line) => line.Trim()).Where((string line) => line.Length > 0 && !line.Contains(" ") && line.Contains("/"))
			.Distinct<string>(StringComparer.OrdinalIgnoreCase)
			.OrderBy((string model) => model, StringComparer.OrdinalIgnoreCase)
			.ToArray();
	}

	private static string[] ParseHelpModels(string output)
	{
		// Matches words starting with claude, gpt, gemini, o1, o3 or o4, such as claude-sonnet-4
		// or o3-mini. Bare claude and gemini and the two-letter o-names are dropped, while gpt is
		// kept.
		return Regex.Matches(output ?? "", "\\b(?:claude|gpt|gemini|o[134])[-a-z0-9._]*\\b", RegexOptions.IgnoreCase).Cast<Match>().Select((Match match) => match.Value)
			.Where((string model) => model.Length > 2 && !string.Equals(model, "claude", StringComparison.OrdinalIgnoreCase) && !string.Equals(model, "gemini", StringComparison.OrdinalIgnoreCase))
			.Distinct<string>(StringComparer.OrdinalIgnoreCase)
			.OrderBy((string model) => model, StringComparer.OrdinalIgnoreCase)
			.ToArray();
	}

	private static string[] Lines(string value)
	{
		return (value ?? "").Split(new string[2] { "\r\n", "\n" }, StringSplitOptions.None);
	}
}
