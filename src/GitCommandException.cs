/*
 * Exception for a failed git invocation that keeps the command, exit code and both output streams.
 * Its message ends with a one-line summary taken from the last meaningful output line, skipping
 * progress lines.
 */
using System;

namespace Belveza.Development {
    public class GitCommandException : InvalidOperationException {
        public GitCommandException(string command, int exitCode, string standardOutput, string standardError) : base(BuildMessage(command, exitCode, standardOutput, standardError)) {
            // Null arguments are stored as empty strings, but the message is built from the raw
            // values.
            this.Command = command ?? "";
            this.ExitCode = exitCode;
            this.StandardOutput = standardOutput ?? "";
            this.StandardError = standardError ?? "";
        }

        public string Command { get; }
        public int ExitCode { get; }
        public string StandardOutput { get; }
        public string StandardError { get; }

        private static string BuildMessage(string command, int exitCode, string standardOutput, string standardError) {
            var summary = ExtractSummary(standardError, standardOutput);
            return string.IsNullOrWhiteSpace(summary) ? $"{command} failed with exit code {exitCode}." : $"{command} failed with exit code {exitCode}: {summary}";
        }

        private static string ExtractSummary(string standardError, string standardOutput) {
            // Standard output is placed after standard error, so the backward scan looks at the
            // last output lines first; a null stream adds nothing to the text.
            var lines = (standardError + Environment.NewLine + standardOutput).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
            for (var i = lines.Length - 1; i >= 0; i--) {
                var current = lines[i].Trim();
                if (current.Length == 0) {
                    continue;
                }

                // Progress lines such as "Receiving objects: 100%" are skipped, so the summary
                // shows the real error text instead.
                if (current.StartsWith("remote: Counting objects:", StringComparison.OrdinalIgnoreCase) || current.StartsWith("Receiving objects:", StringComparison.OrdinalIgnoreCase) || current.StartsWith("Resolving deltas:", StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }

                return current;
            }

            // An empty result makes BuildMessage end the message at the exit code.
            return "";
        }
    }
}
