/*
 * Reads per-prompt work-time records from a two-level folder tree into entries tagged with their
 * project and prompt identifier. Load walks each project folder and its Prompt.* subfolders and
 * passes each WorkTime.json to ParseWorkTime. It filters entries by the date of their start time
 * and attaches one request line from an optional summary file. GetWorkTimeSeconds lets each work
 * time be given either as integer seconds or as an HH:mm:ss string.
 */
using System.Globalization;
using System.Text.Json;

namespace Belveza.Development.WorkLog;

/// <summary>
/// Loads prompt work logs from a source tree laid out as
/// &lt;root&gt;/&lt;project&gt;/Prompt.&lt;Guid&gt;/WorkTime.json
/// (and an optional PromptWorkSummary.md holding the user's request).
/// </summary>
public static class DevWorkLogLoader
{
    /// <summary>
    /// Loads all prompt entries under <paramref name="inputDir"/>, optionally
    /// limited to the inclusive UTC date range. Missing WorkTime.json files are
    /// skipped; unparsable ones are reported via <paramref name="progressCallback"/>
    /// and skipped.
    /// </summary>
    public static List<DevWorkLogEntry> Load(
        string inputDir,
        DateTime? startDate,
        DateTime? endDate,
        ProgressCallback? progressCallback = null)
    {
        var entries = new List<DevWorkLogEntry>();
        // A missing input directory yields an empty list rather than an exception.
        if (!Directory.Exists(inputDir))
            return entries;

        foreach (var projectDir in Directory.EnumerateDirectories(inputDir))
        {
            string projectName = Path.GetFileName(projectDir);

            // Only subfolders matching Prompt.* are read; other folders in a project are ignored.
            foreach (var promptDir in Directory.EnumerateDirectories(projectDir, "Prompt.*"))
            {
                string workTimePath = Path.Combine(promptDir, "WorkTime.json");
                if (!File.Exists(workTimePath))
                    continue;

                DevWorkLogEntry entry;
                try
                {
                    entry = ParseWorkTime(workTimePath);
                }
                catch (Exception ex)
                {
                    // The callback receives null as its first argument, and loading continues with
                    // the next prompt.
                    progressCallback?.Invoke(null, $"Failed to parse {workTimePath}: {ex.Message}");
                    continue;
                }

                // Only calendar dates are compared, and the time parts of the bounds are ignored;
                // with an end date of the 5th, an entry starting at 23:59 UTC on the 5th is kept.
                if (startDate.HasValue && entry.StartTime.Date < startDate.Value.Date)
                    continue;
                if (endDate.HasValue && entry.StartTime.Date > endDate.Value.Date)
                    continue;

                entry.Project = projectName;

                string promptFolder = Path.GetFileName(promptDir);
                // The prefix is stripped, so Prompt.abc123 gives abc123; a folder without the
                // prefix keeps its full name.
                entry.PromptGuid = promptFolder.StartsWith("Prompt.", StringComparison.OrdinalIgnoreCase)
                    ? promptFolder.Substring("Prompt.".Length)
                    : promptFolder;

                // The summary is empty when the file is absent or has no request line.
                entry.RequestSummary = TryReadRequestSummary(Path.Combine(promptDir, "PromptWorkSummary.md"));

                entries.Add(entry);
            }
        }

        return entries;
    }

    // WorkTime.json stores work time as integer seconds ("aiWorkTimeSeconds",
    // "humanWorkTimeSeconds"). Completed prompts from before that format was
    // introduced only carried an "aiWorkTime" HH:mm:ss string - fall back to
    // parsing that so the historical log files still load.
    private static DevWorkLogEntry ParseWorkTime(string path)
    {
        // A missing or unparsable startTime or endTime throws here, and Load catches it and skips
        // the file.
        string json = File.ReadAllText(path);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // AdjustToUniversal stores both times with zero offset, so the date filter in Load
        // compares UTC dates.
        return new DevWorkLogEntry
        {
            StartTime = DateTimeOffset.Parse(
                root.GetProperty("startTime").GetString()!,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal),
            EndTime = DateTimeOffset.Parse(
                root.GetProperty("endTime").GetString()!,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal),
            AiWorkTimeSeconds = GetWorkTimeSeconds(root, "aiWorkTimeSeconds", "aiWorkTime"),
            HumanWorkTimeSeconds = GetWorkTimeSeconds(root, "humanWorkTimeSeconds", "humanWorkTime")
        };
    }

    /// <summary>
    /// The integer property wins; the HH:mm:ss string is tried only when it is absent or not a JSON
    /// number, e.g. 01:02:03 gives 3723. A fractional number throws from GetInt64 instead of
    /// falling back, and hh accepts hours 0 to 23 only.
    /// </summary>
    private static long GetWorkTimeSeconds(JsonElement root, string secondsProperty, string hmsProperty)
    {
        if (root.TryGetProperty(secondsProperty, out var seconds)
            && seconds.ValueKind == JsonValueKind.Number)
        {
            return seconds.GetInt64();
        }

        if (root.TryGetProperty(hmsProperty, out var hms)
            && hms.ValueKind == JsonValueKind.String
            && TimeSpan.TryParseExact(hms.GetString(), @"hh\:mm\:ss", CultureInfo.InvariantCulture, out var span))
        {
            return (long)span.TotalSeconds;
        }

        // Load reports this exception through the callback and skips the file.
        throw new FormatException($"Neither \"{secondsProperty}\" nor a parseable \"{hmsProperty}\" was found.");
    }

    /// <summary>
    /// This returns the first non-blank line after a "## Request" heading and before the next
    /// heading, cut to 120 characters; an IOException while reading yields an empty string.
    /// </summary>
    private static string TryReadRequestSummary(string summaryPath)
    {
        if (!File.Exists(summaryPath))
            return "";

        string[] lines;
        try
        {
            lines = File.ReadAllLines(summaryPath);
        }
        catch (IOException)
        {
            return "";
        }

        bool inRequestSection = false;
        foreach (var line in lines)
        {
            var trimmed = line.TrimStart();
            // Matching is by prefix, so a heading such as "## Requested changes" also opens the
            // section.
            if (trimmed.StartsWith("## Request", StringComparison.OrdinalIgnoreCase))
            {
                inRequestSection = true;
                continue;
            }

            if (!inRequestSection)
                continue;

            // The request section ends at the next header.
            if (trimmed.StartsWith("#"))
                break;

            // Leading and trailing whitespace is removed before the line is checked for content
            // and returned.
            var candidate = line.Trim();
            if (candidate.Length > 0)
                return Truncate(candidate, 120);
        }

        return "";
    }

    /// <summary>
    /// The result is exactly maxLength long when cut: a 130-character line becomes its first 119
    /// characters plus "…".
    /// </summary>
    private static string Truncate(string value, int maxLength)
        => value.Length <= maxLength ? value : value.Substring(0, maxLength - 1) + "…";
}
