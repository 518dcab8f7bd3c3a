/*
 * Splits collected Claude and Codex session transcripts into per-prompt turns and writes one
 * folder per turn under OutputRoot, grouped by a repo name derived from the turn's project path.
 * ParseAllTurns gathers turns across machines and providers. GenerateAsync then places each turn
 * in a Prompt.<guid> folder whose guid is hashed from the transcript path and turn index, so
 * reruns land in the same folder and finished folders are skipped unless Force is set. Each folder
 * gets WorkTime.json and PromptWorkSummary.md; the summary comes from the raw turn data or from an
 * analyzer CLI run, with the raw version as fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Belveza.Development.AI.Parsing;

namespace Belveza.Development.AI
{
    /// <summary>
    /// One user prompt from a session transcript plus everything (tool calls, verification commands)
    /// that happened before the next user prompt - see <see cref="IAIPromptTurnParser"/>.
    /// </summary>
    public class AIPromptTurn
    {
        public AICodingProvider Provider { get; set; }
        public string Machine { get; set; }
        public string SessionSourcePath { get; set; }
        public string ProjectPath { get; set; }
        public string ThreadTitle { get; set; }
        /// <summary>
        /// TurnIndex and SessionSourcePath together identify the turn and feed the folder guid, so
        /// the index must stay stable for a given transcript across runs.
        /// </summary>
        public int TurnIndex { get; set; }

        public string UserPromptText { get; set; } = "";
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }

        /// <summary>
        /// Get-only lists filled by the turn parser; WriteRawSummary prints them as they are, one
        /// bullet per entry.
        /// </summary>
        public List<string> FilesTouched { get; } = new List<string>();
        public List<string> CommandsRun { get; } = new List<string>();

        /// <summary>
        /// Clamped to zero when EndTime precedes StartTime, so work-time values derived from it are
        /// never negative.
        /// </summary>
        public TimeSpan Duration => EndTime >= StartTime ? EndTime - StartTime : TimeSpan.Zero;
    }

    /// <summary>
    /// Generates one Prompt.&lt;guid&gt; output folder per user prompt/turn (Claude and Codex sessions
    /// only), grouped by the git repo folder name resolved from the working
    /// directory (see <see cref="AIRepoFolderNameResolver"/>).
    /// </summary>
    public static class AIPromptWorkLogGenerator
    {
        // Fixed arbitrary namespace for deterministic, per-(session file, turn index) folder guids.
        private static readonly Guid s_promptGuidSeed = new Guid("6f2b7e8e-6f9b-4a34-9b13-9a2f7ad1c210");

        /// <summary>
        /// Only providers whose parser implements IAIPromptTurnParser take part; every other
        /// provider is skipped here. The date range is applied by the session parser when it lists
        /// sessions, and turns are then split from each matching session's transcript file.
        /// </summary>
        public static List<AIPromptTurn> ParseAllTurns(
            IEnumerable<AICodingProvider> providers,
            string collectionRoot,
            DateTime? fromDate = null,
            DateTime? toDate = null,
            ProgressCallback progressCallback = null)
        {
            var machines = AICollectedCacheLocator.GetMachineNames(collectionRoot);
            var turns = new List<AIPromptTurn>();

            foreach (var machine in machines)
            {
                foreach (var provider in providers)
                {
                    var typedParser = CreateParser(provider) as IAIPromptTurnParser;
                    if (typedParser == null)
                    {
                        continue;
                    }

                    // The same parser instance serves both roles: it lists the sessions and then
                    // splits each session file into turns.
                    var sessionParser = (IAISessionParser)typedParser;
                    var reference = AICollectedCacheLocator.Locate(provider, machine, collectionRoot);
                    if (!reference.Exists)
                    {
                        continue;
                    }

                    progressCallback?.Invoke(null, $"Parsing {provider} prompt turns for {machine}...");

                    foreach (var session in sessionParser.ParseSessions(reference.RootPath, machine, fromDate, toDate))
                    {
                        // Turn splitting reads the transcript file itself, so a session without a
                        // source path cannot yield turns.
                        if (string.IsNullOrEmpty(session.SourcePath))
                        {
                            continue;
                        }

                        try
                        {
                            turns.AddRange(typedParser.ParsePromptTurns(session.SourcePath, machine));
                        }
                        catch (Exception ex)
                        {
                            // One over-large or structurally-odd session file must not abort the
                            // whole batch - note it and keep going.
                            progressCallback?.Invoke(null, $"Failed to split turns in {session.SourcePath}: {ex.Message}");
                        }
                    }
                }
            }

            return turns;
        }

        /// <summary>
        /// Processes turns one after another in the order ParseAllTurns returned them. Each turn
        /// yields exactly one result, either skipped because both output files already exist, or
        /// written. Cancellation is checked once per turn, and an analyzer run in progress receives
        /// the same token.
        /// </summary>
        public static async Task<List<AIPromptWorkLogResult>> GenerateAsync(
            AIPromptWorkLogOptions options,
            ProgressCallback progressCallback = null,
            CancellationToken cancellationToken = default)
        {
            var allTurns = await Task.Run(
                () => ParseAllTurns(options.Providers, options.CollectionRoot, options.FromDate, options.ToDate, progressCallback),
                cancellationToken);

            var results = new List<AIPromptWorkLogResult>();

            foreach (var turn in allTurns)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Example: with RepoBaseRoot C:\Entwicklung, the project path
                // C:\Entwicklung\Group\Some.Api resolves to Group.Some.Api, so the turn goes to
                // <OutputRoot>\Group.Some.Api\Prompt.<guid>. A blank project path resolves to an
                // empty name, which places the folder directly under OutputRoot.
                var repoFolderName = AIRepoFolderNameResolver.Resolve(turn.ProjectPath, options.RepoBaseRoot);
                var promptGuid = ComputeDeterministicGuid(turn.SessionSourcePath, turn.TurnIndex);
                var outputDirectory = Path.Combine(options.OutputRoot, repoFolderName, $"Prompt.{promptGuid}");
                var summaryPath = Path.Combine(outputDirectory, "PromptWorkSummary.md");
                var workTimePath = Path.Combine(outputDirectory, "WorkTime.json");

                // A folder counts as done only when both files exist. If either is missing, as
                // after an interrupted run, the turn is regenerated and both files are rewritten.
                var alreadyExists = File.Exists(summaryPath) && File.Exists(workTimePath);
                if (alreadyExists && !options.Force)
                {
                    results.Add(new AIPromptWorkLogResult(repoFolderName, promptGuid, outputDirectory, turn.SessionSourcePath, written: false, skippedExisting: true));
                    continue;
                }

                Directory.CreateDirectory(outputDirectory);
                // WorkTime.json is written before the summary, so it exists even if the analyzer
                // run fails or is cancelled.
                WriteWorkTime(workTimePath, turn, options.HumanWorkTimeFactor);

                if (options.Analyzer == null)
                {
                    WriteRawSummary(summaryPath, turn);
                }
                else
                {
                    progressCallback?.Invoke(null, $"Running {options.Analyzer} analysis for {repoFolderName} (turn {turn.TurnIndex})...");

                    var prompt = BuildTurnAnalysisPrompt(turn, summaryPath);
                    // The analyzer runs inside the turn's own folder, with the summary path
                    // spelled out in the prompt. Failure is judged by both the run result and
                    // whether the summary file appeared.
                    var result = await AICliInvoker.RunAsync(options.Analyzer.Value, prompt, outputDirectory, options.AiCliTimeout, cancellationToken, true);

                    if (!result.Success || !File.Exists(summaryPath))
                    {
                        progressCallback?.Invoke(null, $"Analyzer failed for {outputDirectory} (exit {result.ExitCode}): {result.StandardError}");
                        // The Prompt folder already committed (json files above) - still leave a
                        // summary file behind so the folder is never empty, using the raw turn content.
                        WriteRawSummary(summaryPath, turn);
                    }
                }

                results.Add(new AIPromptWorkLogResult(repoFolderName, promptGuid, outputDirectory, turn.SessionSourcePath, written: true, skippedExisting: false));
            }

            return results;
        }

        /// <summary>
        /// Returns object because callers need two interfaces from one instance; providers other
        /// than Claude and Codex yield null and are skipped by ParseAllTurns.
        /// </summary>
        private static object CreateParser(AICodingProvider provider)
            => provider switch
            {
                AICodingProvider.Claude => new ClaudeSessionParser(),
                AICodingProvider.Codex => new CodexSessionParser(),
                _ => null
            };

        /// <summary>
        /// Hashes seed|path|index with MD5, whose 16-byte digest is exactly the length the Guid
        /// byte-array constructor takes; e.g. the input is &lt;seed&gt;|&lt;source path&gt;|3 for
        /// turn 3. Any change to the path string, including its case or the collection root, yields
        /// a different guid and so a new folder. The invariant culture keeps the index text
        /// independent of locale.
        /// </summary>
        private static Guid ComputeDeterministicGuid(string sessionSourcePath, int turnIndex)
        {
            var input = $"{s_promptGuidSeed}|{sessionSourcePath}|{turnIndex.ToString(CultureInfo.InvariantCulture)}";
            using var md5 = MD5.Create();
            var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
            return new Guid(hash);
        }

        /// <summary>
        /// Seconds are truncated before scaling: a turn of 1234.9 s gives aiWorkSeconds 1234
        /// (00:20:34), and factor 3 gives humanWorkSeconds 3702 (01:01:42). The JSON is assembled
        /// by hand with \n line endings; the time strings are quoted and the numeric fields are
        /// not.
        /// </summary>
        private static void WriteWorkTime(string path, AIPromptTurn turn, int humanWorkTimeFactor)
        {
            var aiWorkSeconds = Math.Max(0, (long)turn.Duration.TotalSeconds);
            var humanWorkSeconds = aiWorkSeconds * humanWorkTimeFactor;

            var sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append($"  \"startTime\": \"{FormatUtc(turn.StartTime)}\",\n");
            sb.Append($"  \"endTime\": \"{FormatUtc(turn.EndTime)}\",\n");
            sb.Append($"  \"aiWorkTime\": \"{TimeSpan.FromSeconds(aiWorkSeconds):hh\\:mm\\:ss}\",\n");
            sb.Append($"  \"humanWorkTime\": \"{TimeSpan.FromSeconds(humanWorkSeconds):hh\\:mm\\:ss}\",\n");
            sb.Append($"  \"aiWorkTimeSeconds\": {aiWorkSeconds},\n");
            sb.Append($"  \"humanWorkTimeSeconds\": {humanWorkSeconds},\n");
            sb.Append($"  \"humanWorkTimeFactor\": {humanWorkTimeFactor}\n");
            sb.Append("}");

            File.WriteAllText(path, sb.ToString());
        }

        /// <summary>
        /// Converts to UTC before formatting, so the literal trailing Z matches the value whatever
        /// offset it was stored with; invariant culture keeps the digits and separators fixed.
        /// </summary>
        private static string FormatUtc(DateTimeOffset value)
            => value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

        /// <summary>
        /// Fallback summary built from the parsed turn alone, using the same first three headings
        /// as the analyzer template. Empty prompt text, an empty file list or an empty command list
        /// each print a placeholder line, so no section is left blank.
        /// </summary>
        private static void WriteRawSummary(string path, AIPromptTurn turn)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# Prompt Work Summary");
            sb.AppendLine();
            sb.AppendLine("## Request");
            sb.AppendLine();
            sb.AppendLine(string.IsNullOrWhiteSpace(turn.UserPromptText) ? "_No prompt text recorded._" : turn.UserPromptText.Trim());
            sb.AppendLine();
            sb.AppendLine("## Changes by area");
            sb.AppendLine();
            if (turn.FilesTouched.Count == 0)
            {
                sb.AppendLine("_No file changes recorded._");
            }
            else
            {
                foreach (var path2 in turn.FilesTouched)
                {
                    sb.AppendLine($"- {path2}");
                }
            }
            sb.AppendLine();
            sb.AppendLine("## Verification");
            sb.AppendLine();
            if (turn.CommandsRun.Count == 0)
            {
                sb.AppendLine("_No commands recorded._");
            }
            else
            {
                foreach (var command in turn.CommandsRun)
                {
                    // Commands are wrapped in backticks so they render as inline code.
                    sb.AppendLine($"- `{command}`");
                }
            }

            File.WriteAllText(path, sb.ToString());
        }

        /// <summary>
        /// The user prompt is embedded verbatim between triple quotes so the agent can find the
        /// matching turn in the full transcript; the time window and project give it a second way
        /// to locate that turn.
        /// </summary>
        private static string BuildTurnAnalysisPrompt(AIPromptTurn turn, string summaryPath)
        {
            var sb = new StringBuilder();
            sb.AppendLine("You are writing a work summary for ONE user prompt/turn taken from an AI coding-agent session transcript.");
            sb.AppendLine();
            sb.AppendLine("Read ONLY this session transcript file - do not read, list, or modify anything else on disk:");
            sb.AppendLine($"- {turn.SessionSourcePath}");
            sb.AppendLine();
            sb.AppendLine("Focus only on the turn that starts with this exact user prompt (ignore any earlier/later turns in the same file):");
            sb.AppendLine("\"\"\"");
            sb.AppendLine(turn.UserPromptText);
            sb.AppendLine("\"\"\"");
            sb.AppendLine($"Turn window: {turn.StartTime:u} -> {turn.EndTime:u} (project: {turn.ProjectPath}).");
            sb.AppendLine();
            sb.AppendLine($"Write a Markdown work summary to: {summaryPath}");
            sb.AppendLine("Follow this exact structure:");
            sb.AppendLine("# Prompt Work Summary");
            sb.AppendLine();
            sb.AppendLine("## Request");
            sb.AppendLine("(what was asked, in your own words)");
            sb.AppendLine();
            sb.AppendLine("## Changes by area");
            sb.AppendLine("(grouped by folder/component, what was actually changed)");
            sb.AppendLine();
            sb.AppendLine("## Verification");
            sb.AppendLine("(what was run/checked to confirm the change works)");
            sb.AppendLine();
            sb.AppendLine("## Notes / follow-ups");
            sb.AppendLine("(anything noteworthy, trade-offs, or left for later - omit this section entirely if there is nothing to note)");
            sb.AppendLine();
            sb.AppendLine("Write only the file listed above, then stop. Do not print the report content back in your response - just confirm what you wrote.");

            return sb.ToString();
        }
    }

    /// <summary>
    /// Settings for GenerateAsync. OutputRoot has no default and is combined into every output
    /// path, while FromDate and ToDate are passed through to the session parsers.
    /// </summary>
    public class AIPromptWorkLogOptions
    {
        public string OutputRoot { get; set; }

        /// <summary>null -> raw (unanalysed) summary; otherwise which provider's CLI to run per folder.</summary>
        public AICodingProvider? Analyzer { get; set; }

        public List<AICodingProvider> Providers { get; set; } = new List<AICodingProvider>();

        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }

        /// <summary>WorkTime.json aiWorkTime * this = humanWorkTime (what this AI time replaced).</summary>
        public int HumanWorkTimeFactor { get; set; } = 3;

        /// <summary>
        /// When true, turns whose folder already holds both files are regenerated, with the files
        /// overwritten instead of reported as skipped.
        /// </summary>
        public bool Force { get; set; }

        public string CollectionRoot { get; set; } = @"C:\AI\AICaches";
        public string RepoBaseRoot { get; set; } = AIRepoFolderNameResolver.DefaultRepoBaseRoot;

        public TimeSpan AiCliTimeout { get; set; } = TimeSpan.FromMinutes(10);
    }

    /// <summary>
    /// Outcome for one turn: in GenerateAsync, Written and SkippedExisting are always set opposite
    /// to each other, and SourcePath is the turn's transcript path.
    /// </summary>
    public class AIPromptWorkLogResult
    {
        public AIPromptWorkLogResult(string repoFolderName, Guid promptGuid, string outputDirectory, string sourcePath, bool written, bool skippedExisting)
        {
            RepoFolderName = repoFolderName;
            PromptGuid = promptGuid;
            OutputDirectory = outputDirectory;
            SourcePath = sourcePath;
            Written = written;
            SkippedExisting = skippedExisting;
        }

        public string RepoFolderName { get; }
        public Guid PromptGuid { get; }
        public string OutputDirectory { get; }
        public string SourcePath { get; }
        public bool Written { get; }
        public bool SkippedExisting { get; }
    }
}
