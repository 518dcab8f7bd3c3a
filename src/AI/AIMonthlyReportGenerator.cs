/*
 * Builds monthly AI usage reports from collected session caches. ParseAllSessions walks every
 * machine folder under the collection root and every requested provider that has a parser,
 * gathering all sessions once. GenerateReportsAsync then slices them by the calendar month of
 * StartTime and, optionally, by machine, and GenerateOneReportAsync fills one output directory per
 * slice. Worklog JSON is written directly from session metadata. The GDPR scan and markdown
 * summary are delegated to a Claude CLI run whose prompt names the transcript files and target
 * paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Belveza.Development.AI.Parsing;

namespace Belveza.Development.AI
{
    /// <summary>
    /// Orchestrates monthly AI work-report generation: enumerates sessions across the
    /// month/PC selection, writes the WorkLog json artifacts directly, and - when GDPR or
    /// summary output is requested - hands the remaining (fuzzy, unstructured-transcript)
    /// work to a coding agent CLI run inside each output directory.
    /// </summary>
    public static class AIMonthlyReportGenerator
    {
        /// <summary>
        /// Default base for report output; AIMonthlyReportOptions.OutputRoot starts from this
        /// value, and each report lands in a MMyyyy subfolder beneath it.
        /// </summary>
        public const string DefaultOutputRoot = @"C:\AI\Reports";

        /// <summary>
        /// Shared serializer settings for worklogEntries.json: indented output and no naming
        /// policy, so the anonymous-type property names become the JSON keys exactly as written.
        /// </summary>
        private static readonly JsonSerializerOptions s_jsonOptions = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>
        /// Collects sessions for every machine and provider pair without date filtering (both range
        /// arguments are passed as null), so callers filter afterwards. Pairs whose provider has no
        /// parser or whose cache folder does not exist are skipped silently; only pairs that are
        /// actually parsed produce a progress message.
        /// </summary>
        public static List<AIWorkSession> ParseAllSessions(
            IEnumerable<AICodingProvider> providers,
            string collectionRoot = @"C:\AI\AICaches",
            ProgressCallback progressCallback = null)
        {
            var machines = AICollectedCacheLocator.GetMachineNames(collectionRoot);
            var sessions = new List<AIWorkSession>();

            foreach (var machine in machines)
            {
                foreach (var provider in providers)
                {
                    // Gemini and Copilot map to null here, so it is skipped rather than failing; an unknown
                    // enum value throws instead.
                    var parser = CreateParser(provider);
                    if (parser == null)
                    {
                        continue;
                    }

                    // Locate resolves the cache root for this provider on this machine; a missing
                    // folder is an expected case, for example a PC where that tool was never used.
                    var reference = AICollectedCacheLocator.Locate(provider, machine, collectionRoot);
                    if (!reference.Exists)
                    {
                        continue;
                    }

                    progressCallback?.Invoke(null, $"Parsing {provider} sessions for {machine}...");
                    sessions.AddRange(parser.ParseSessions(reference.RootPath, machine, null, null));
                }
            }

            return sessions;
        }

        /// <summary>
        /// Returns the earliest and latest month in which at least one session exists, or false
        /// if no sessions were found at all under the collection root.
        /// </summary>
        public static bool TryGetAvailableMonthRange(
            IEnumerable<AICodingProvider> providers,
            string collectionRoot,
            out AIReportMonth min,
            out AIReportMonth max)
        {
            // Parses every session just to find the bounds, so the cost grows with the whole cache
            // rather than with one month. Months come from StartTime only, so a session running
            // past midnight at month end counts toward its starting month.
            var sessions = ParseAllSessions(providers, collectionRoot);
            if (sessions.Count == 0)
            {
                min = default;
                max = default;
                return false;
            }

            // Min and Max rely on AIReportMonth.CompareTo, which orders by year and then by month,
            // e.g. 11/2025 sorts before 02/2026.
            min = sessions.Select(s => AIReportMonth.FromDate(s.StartTime)).Min();
            max = sessions.Select(s => AIReportMonth.FromDate(s.StartTime)).Max();
            return true;
        }

        /// <summary>
        /// Parsing runs on a thread-pool thread; the token given to Task.Run only keeps it from
        /// starting and does not interrupt parsing already under way. Cancellation is then checked
        /// before each month and each machine report, and the token is also handed to the CLI
        /// invocation inside each report.
        /// </summary>
        public static async Task<List<AIMonthlyReportResult>> GenerateReportsAsync(
            AIMonthlyReportOptions options,
            ProgressCallback progressCallback = null,
            CancellationToken cancellationToken = default)
        {
            var allSessions = await Task.Run(
                () => ParseAllSessions(options.Providers, options.CollectionRoot, progressCallback),
                cancellationToken);

            // Months with no sessions are skipped below, so no empty output folders or result
            // entries are created for them.
            var months = EnumerateMonths(options.FromMonth, options.ToMonth);
            var results = new List<AIMonthlyReportResult>();

            foreach (var month in months)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var monthSessions = allSessions
                    .Where(s => AIReportMonth.FromDate(s.StartTime).Equals(month))
                    .ToList();

                if (monthSessions.Count == 0)
                {
                    continue;
                }

                if (options.PerPcReports)
                {
                    // The grouping key is the Machine string of each session, so each PC gets its
                    // own subfolder and result; the default string comparer puts names that differ
                    // only in case into separate groups.
                    foreach (var group in monthSessions.GroupBy(s => s.Machine))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        results.Add(await GenerateOneReportAsync(month, group.Key, group.ToList(), options, progressCallback, cancellationToken));
                    }
                }
                else
                {
                    // Passing null as machine selects the combined layout: output goes directly
                    // into the month folder, and the prompt says all computers are combined.
                    results.Add(await GenerateOneReportAsync(month, null, monthSessions, options, progressCallback, cancellationToken));
                }
            }

            return results;
        }

        /// <summary>
        /// Maps each provider to its transcript parser; a returned null is the skip signal checked
        /// in ParseAllSessions.
        /// </summary>
        private static IAISessionParser CreateParser(AICodingProvider provider)
            => provider switch
            {
                AICodingProvider.Claude => new ClaudeSessionParser(),
                AICodingProvider.Codex => new CodexSessionParser(),
                AICodingProvider.OpenCode => new OpenCodeSessionParser(),
                AICodingProvider.Gemini => null,
                AICodingProvider.Copilot => null,
                _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, null)
            };

        /// <summary>
        /// The range is inclusive: from 11/2025 to 02/2026 yields 11/2025, 12/2025, 01/2026 and
        /// 02/2026, with AddMonths rolling the year over. If from is after to, the list is empty
        /// and GenerateReportsAsync returns no results.
        /// </summary>
        private static List<AIReportMonth> EnumerateMonths(AIReportMonth from, AIReportMonth to)
        {
            var months = new List<AIReportMonth>();
            for (var current = from; current.CompareTo(to) <= 0; current = current.AddMonths(1))
            {
                months.Add(current);
            }
            return months;
        }

        private static async Task<AIMonthlyReportResult> GenerateOneReportAsync(
            AIReportMonth month,
            string machine,
            List<AIWorkSession> sessions,
            AIMonthlyReportOptions options,
            ProgressCallback progressCallback,
            CancellationToken cancellationToken)
        {
            // Example: OutputRoot C:\AI\Reports, April 2026 and machine PC1 give
            // C:\AI\Reports\042026\PC1; with machine null the path is C:\AI\Reports\042026.
            // CreateDirectory does nothing if the folder exists, so reruns overwrite files in
            // place.
            var outputDirectory = machine == null
                ? Path.Combine(options.OutputRoot, month.FolderName)
                : Path.Combine(options.OutputRoot, month.FolderName, machine);

            Directory.CreateDirectory(outputDirectory);

            var filesWritten = new List<string>();

            progressCallback?.Invoke(null, $"Writing report for {month.FolderName}{(machine != null ? $" ({machine})" : "")}...");

            if (options.IncludeWorklogEntries)
            {
                var worklogPath = Path.Combine(outputDirectory, "worklogEntries.json");
                WriteWorklogEntries(worklogPath, sessions);
                filesWritten.Add(worklogPath);
            }

            if (options.IncludeGdprAnalysis || options.IncludeSummary)
            {
                // The agent can only read sessions that point at a transcript file; Distinct lists
                // a file once even when several sessions came from it. Sessions without a
                // SourcePath still count toward the worklog and SessionCount but add nothing to
                // the analysis.
                var readableSourcePaths = sessions
                    .Where(s => !string.IsNullOrEmpty(s.SourcePath))
                    .Select(s => s.SourcePath)
                    .Distinct()
                    .ToList();

                // A null path means the artifact was not requested; BuildAnalysisPrompt then omits
                // its instructions, and the checks below skip it.
                var gdprPath = options.IncludeGdprAnalysis ? Path.Combine(outputDirectory, "gdpr.json") : null;
                var summaryPath = options.IncludeSummary ? Path.Combine(outputDirectory, "summary.md") : null;

                if (readableSourcePaths.Count > 0)
                {
                    var prompt = BuildAnalysisPrompt(month, machine, sessions, readableSourcePaths, gdprPath, summaryPath);

                    progressCallback?.Invoke(null, $"Running AI analysis agent for {month.FolderName}{(machine != null ? $" ({machine})" : "")}...");
                    // The agent is always Claude here, whichever providers were parsed, and it
                    // runs with outputDirectory as its working directory. A failed run is reported
                    // through the progress callback rather than thrown, so the remaining months
                    // and machines are still processed.
                    var result = await AICliInvoker.RunAsync(
                        AICodingProvider.Claude,
                        prompt,
                        outputDirectory,
                        options.AiCliTimeout,
                        cancellationToken,
                        true);

                    if (!result.Success)
                    {
                        progressCallback?.Invoke(null, $"AI analysis agent reported an error (exit {result.ExitCode}): {result.StandardError}");
                    }

                    // Only files found on disk after the run are reported, since the agent may
                    // write one, both or neither of the requested files.
                    if (gdprPath != null && File.Exists(gdprPath))
                    {
                        filesWritten.Add(gdprPath);
                    }

                    if (summaryPath != null && File.Exists(summaryPath))
                    {
                        filesWritten.Add(summaryPath);
                    }
                }
                else
                {
                    // With no readable transcripts, placeholder files are written so every
                    // requested artifact still exists: an empty JSON array for the GDPR scan and a
                    // short markdown note for the summary.
                    if (gdprPath != null)
                    {
                        File.WriteAllText(gdprPath, "[]");
                        filesWritten.Add(gdprPath);
                    }
                    if (summaryPath != null)
                    {
                        File.WriteAllText(summaryPath, "# Summary" + Environment.NewLine + Environment.NewLine +
                            "No text-readable session content was available for this scope." + Environment.NewLine);
                        filesWritten.Add(summaryPath);
                    }
                }
            }

            // SessionCount counts every session in the slice, including those without a readable
            // source file.
            return new AIMonthlyReportResult(month, machine, outputDirectory, sessions.Count, filesWritten);
        }

        /// <summary>
        /// Entries are sorted by StartTime and keep the DateTimeOffset values as System.Text.Json
        /// serializes them. The title falls back to the project folder name when the thread has no
        /// title. projectMappings always holds exactly one element, which is an empty string when
        /// ProjectPath is blank.
        /// </summary>
        private static void WriteWorklogEntries(string path, List<AIWorkSession> sessions)
        {
            var entries = sessions
                .OrderBy(s => s.StartTime)
                .Select(s => new
                {
                    startTime = s.StartTime,
                    endTime = s.EndTime,
                    worklogIdentifier = s.Provider.ToString(),
                    title = string.IsNullOrWhiteSpace(s.ThreadTitle) ? DeriveProjectName(s.ProjectPath) : s.ThreadTitle,
                    projectMappings = new[] { DeriveProjectName(s.ProjectPath) }
                })
                .ToList();

            File.WriteAllText(path, JsonSerializer.Serialize(entries, s_jsonOptions));
        }

        /// <summary>
        /// Returns the last path segment and accepts either separator: C:\Entwicklung\Some.Repo\
        /// trims to C:\Entwicklung\Some.Repo and yields Some.Repo. A value with no separator is
        /// returned whole, and null or whitespace yields an empty string.
        /// </summary>
        private static string DeriveProjectName(string projectPath)
        {
            if (string.IsNullOrWhiteSpace(projectPath))
            {
                return "";
            }
            var trimmed = projectPath.TrimEnd('\\', '/');
            var lastSeparator = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            return lastSeparator >= 0 ? trimmed[(lastSeparator + 1)..] : trimmed;
        }

        private static string BuildAnalysisPrompt(
            AIReportMonth month,
            string machine,
            List<AIWorkSession> sessions,
            List<string> readableSourcePaths,
            string gdprPath,
            string summaryPath)
        {
            // The prompt limits the agent to the listed transcripts and supplies known metadata so
            // it need not re-derive it. It then adds one instruction block per requested artifact,
            // using the absolute target paths.
            var sb = new StringBuilder();

            // The month renders with two digits, e.g. 04/2026, followed by either the machine name
            // or the combined-scope wording.
            sb.AppendLine($"You are generating a monthly AI coding-assistant usage report for {month.Month:00}/{month.Year}{(machine != null ? $", computer '{machine}'" : ", all computers combined")}.");
            sb.AppendLine();
            sb.AppendLine("Read ONLY the following session transcript files - do not read, list, or modify anything else on disk:");
            foreach (var path in readableSourcePaths)
            {
                sb.AppendLine($"- {path}");
            }
            sb.AppendLine();
            sb.AppendLine("Known metadata per session (provider, project, thread title, start -> end), so you don't need to re-derive it:");
            // Uses the same SourcePath filter as the file list, so every metadata line refers to a
            // listed file; sessions that share one file each get their own line. The u format
            // prints a universal sortable timestamp.
            foreach (var s in sessions.Where(s => !string.IsNullOrEmpty(s.SourcePath)))
            {
                sb.AppendLine($"- [{s.Provider}] {s.SourcePath} | project={s.ProjectPath} | title={s.ThreadTitle} | {s.StartTime:u} -> {s.EndTime:u}");
            }
            sb.AppendLine();

            // The JSON example fixes the element shape the agent is asked to match, and the
            // angle-bracket placeholders are for the agent to fill.
            if (gdprPath != null)
            {
                sb.AppendLine($"Write a GDPR / possible-data-breach scan to: {gdprPath}");
                sb.AppendLine("Format: a JSON array (write [] if nothing found), each element shaped exactly like:");
                sb.AppendLine("[{\"type\": \"PossibleDataBreach\", \"category\": \"PersonData\", \"summary\": \"Data of <person> might have been sent to a Cloud Server (<AgentName>, <ComputerName>)\"}]");
                sb.AppendLine("Only flag genuine indicators of personal/sensitive data leaving the machine toward an external/cloud service - do not flag routine code or normal tool usage.");
                sb.AppendLine();
            }

            if (summaryPath != null)
            {
                sb.AppendLine($"Write a human-readable markdown summary to: {summaryPath}");
                sb.AppendLine("Structure it per project, following this shape:");
                sb.AppendLine("# Summary per Project");
                sb.AppendLine();
                sb.AppendLine("## <ProjectName>");
                sb.AppendLine("* Activities");
                sb.AppendLine("  * Improvements");
                sb.AppendLine("  * BugFixes");
                sb.AppendLine("  * etc");
                sb.AppendLine("* Worklog Entries human readable");
                sb.AppendLine("  (short prose of what was actually done that month, based on the session content)");
                sb.AppendLine();
            }

            // Asking only for a confirmation keeps the agent's console output short; the files on
            // disk are what GenerateOneReportAsync checks afterwards.
            sb.AppendLine("Write only the file(s) listed above, then stop. Do not print the report content back in your response - just confirm what you wrote.");

            return sb.ToString();
        }
    }

    /// <summary>
    /// Settings for GenerateReportsAsync. FromMonth and ToMonth are both inclusive. All three
    /// Include flags default to true, and turning off both GDPR and summary skips the CLI run
    /// entirely.
    /// </summary>
    public class AIMonthlyReportOptions
    {
        public AIReportMonth FromMonth { get; set; }
        public AIReportMonth ToMonth { get; set; }
        public List<AICodingProvider> Providers { get; set; } = new List<AICodingProvider>();

        /// <summary>True -> one output directory per computer name; false -> one aggregated report across all computers.</summary>
        public bool PerPcReports { get; set; }

        public bool IncludeWorklogEntries { get; set; } = true;
        public bool IncludeGdprAnalysis { get; set; } = true;
        public bool IncludeSummary { get; set; } = true;

        public string CollectionRoot { get; set; } = @"C:\AI\AICaches";
        public string OutputRoot { get; set; } = AIMonthlyReportGenerator.DefaultOutputRoot;

        /// <summary>
        /// Per-report limit handed to the CLI invocation; with PerPcReports each machine gets its
        /// own run and therefore its own limit.
        /// </summary>
        public TimeSpan AiCliTimeout { get; set; } = TimeSpan.FromMinutes(10);
    }

    /// <summary>
    /// Outcome of one month or month-and-machine slice. Machine is null for combined reports, and
    /// FilesWritten lists the paths that were written or found after the agent ran.
    /// </summary>
    public class AIMonthlyReportResult
    {
        public AIMonthlyReportResult(AIReportMonth month, string machine, string outputDirectory, int sessionCount, List<string> filesWritten)
        {
            Month = month;
            Machine = machine;
            OutputDirectory = outputDirectory;
            SessionCount = sessionCount;
            FilesWritten = filesWritten;
        }

        public AIReportMonth Month { get; }
        public string Machine { get; }
        public string OutputDirectory { get; }
        public int SessionCount { get; }
        public List<string> FilesWritten { get; }
    }
}
