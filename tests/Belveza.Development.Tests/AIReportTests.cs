/*
 * Builds a collection root with two machine folders holding two Claude-format transcripts and one
 * Codex rollout, then checks the monthly report and the per-prompt work log made from them, down
 * to the workbook built from that log. Lines writes each record as one JSON line and ends every
 * file with a cut-off line that the parsers have to pass over. User, Assistant and Codex shape
 * records the way ClaudeSessionParser and CodexSessionParser read them. PATH gets the script
 * folder first so the analysis run reaches a scripted agent.
 */
using System.Text.Json;
using Belveza.Development.AI;
using Belveza.Development.AI.Parsing;
using Belveza.Development.WorkLog;
using ClosedXML.Excel;
using Xunit;

namespace Belveza.Development.Tests;

/// <summary>
/// Two Claude sessions and one Codex session, two prompts each, collected from two machines; the
/// analysis agent is the claude stand-in, reached through cmd.exe and PowerShell.
/// </summary>
[Collection("Serial")]
public sealed class AIReportTests : IDisposable
{
    private readonly TempDir m_dir = new();
    private readonly string? m_path = Environment.GetEnvironmentVariable("PATH");
    private readonly string m_root;

    public AIReportTests()
    {
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo.Stubs, "ai") + Path.PathSeparator + m_path);
        m_root = m_dir.Combine("caches");
        const string one = @"C:\Entwicklung\Repo.One", two = @"C:\Entwicklung\Repo.Two";
        // s1 holds a summary line without timestamp, which becomes the title; two assistant lines
        // sharing reply id m1, whose usage counts once; a tool_result user line that extends the
        // first turn but starts none; and a second prompt.
        Lines("caches/PC1/.claude/projects/C--Entwicklung-Repo-One/s1.jsonl",
            new { type = "summary", summary = "Add login" },
            User("s1", one, "2026-04-06T09:00:00Z", "Add a login form"),
            Assistant("s1", one, "2026-04-06T09:05:00Z", "m1", new { type = "tool_use", name = "Edit", input = new { file_path = "src/Login.cs" } }),
            Assistant("s1", one, "2026-04-06T09:05:30Z", "m1", new { type = "tool_use", name = "Bash", input = new { command = "dotnet test" } }),
            User("s1", one, "2026-04-06T09:06:00Z", new[] { new { type = "tool_result", tool_use_id = "t1", content = "ok" } }),
            User("s1", one, "2026-04-06T09:30:00Z", "Write tests for it and mail bob@example.com"),
            Assistant("s1", one, "2026-04-06T10:00:00Z", "m2", new { type = "tool_use", name = "Write", input = new { file_path = "tests/LoginTests.cs" } }));
        // s2 has two prompts an hour apart on the second machine, in a later month; its replies
        // are plain text, so its turns touch no files and run no commands.
        Lines("caches/PC2/.claude/projects/C--Entwicklung-Repo-Two/s2.jsonl",
            User("s2", two, "2026-05-04T14:00:00Z", "Fix the build"),
            Assistant("s2", two, "2026-05-04T14:10:00Z", "m3", new { type = "text", text = "done" }),
            User("s2", two, "2026-05-04T15:00:00Z", "Update the readme"),
            Assistant("s2", two, "2026-05-04T15:20:00Z", "m4", new { type = "text", text = "done" }));
        // The session_meta line gives id and cwd; the environment_context message starts with a
        // less-than sign and is no prompt; the function_call command array joins to bash -lc ls;
        // the apply_patch input names src/Parser.cs; and the token_count totals of 70, 20 and 9
        // set the session's tokens.
        Lines("caches/PC1/.codex/sessions/2026/04/07/rollout-2026-04-07-c1.jsonl",
            new { timestamp = "2026-04-07T08:00:00Z", type = "session_meta", payload = new { id = "c1", cwd = one } },
            Codex("2026-04-07T08:00:01Z", "message", new { role = "user", content = new[] { new { type = "input_text", text = "<environment_context>x</environment_context>" } } }),
            Codex("2026-04-07T08:01:00Z", "message", new { role = "user", content = new[] { new { type = "input_text", text = "Refactor the parser" } } }),
            Codex("2026-04-07T08:02:00Z", "function_call", new { name = "shell", arguments = "{\"command\":[\"bash\",\"-lc\",\"ls\"]}" }),
            Codex("2026-04-07T08:04:00Z", "custom_tool_call", new { name = "apply_patch", input = "*** Begin Patch\n*** Update File: src/Parser.cs\n*** End Patch" }),
            new { timestamp = "2026-04-07T08:04:30Z", type = "event_msg", payload = new { type = "token_count", info = new { total_token_usage = new { input_tokens = 70, cached_input_tokens = 20, output_tokens = 9 } } } },
            Codex("2026-04-07T08:10:00Z", "message", new { role = "user", content = new[] { new { type = "input_text", text = "Now add docs" } } }),
            Codex("2026-04-07T08:15:00Z", "message", new { role = "assistant", content = new[] { new { type = "output_text", text = "ok" } } }));
    }

    private static object User(string id, string cwd, string time, object content) =>
        new { type = "user", sessionId = id, cwd, timestamp = time, message = new { role = "user", content } };

    /// <summary>
    /// Every assistant line carries the same usage of 100, 50, 10 and 5, so the totals show whether
    /// a repeated reply id counts once: s1 has m1 twice and m2 once, giving 2 × 100 = 200 input,
    /// 100 output, 20 cache read and 10 cache write.
    /// </summary>
    private static object Assistant(string id, string cwd, string time, string messageId, object block) =>
        new { type = "assistant", sessionId = id, cwd, timestamp = time, message = new { id = messageId, role = "assistant", content = new[] { block }, usage = new { input_tokens = 100, output_tokens = 50, cache_read_input_tokens = 10, cache_creation_input_tokens = 5 } } };

    /// <summary>A response_item line whose payload is the given object with its type added.</summary>
    private static object Codex(string time, string type, object payload)
    {
        // Copies the payload's serialized properties into a dictionary after a type entry, so any
        // anonymous payload gets the type field the parser switches on.
        var merged = new Dictionary<string, object?> { ["type"] = type };
        foreach (var property in JsonSerializer.SerializeToElement(payload).EnumerateObject()) merged[property.Name] = property.Value;
        return new { timestamp = time, type = "response_item", payload = merged };
    }

    /// <summary>
    /// The trailing {"broken": line is no complete JSON, so JsonlSessionParser.Read catches the
    /// JsonException and skips it; every file thus also checks that a truncated last line does no
    /// harm.
    /// </summary>
    private void Lines(string path, params object[] lines) =>
        m_dir.Write(path, string.Join("\n", lines.Select(l => JsonSerializer.Serialize(l))) + "\n{\"broken\": \n");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", m_path);
        m_dir.Dispose();
    }

    [Fact]
    public async Task MonthlyReportWritesTheSessionsOfEachMonthAndTheAgentsFiles()
    {
        // No files exist for Gemini or Copilot, so every expected count comes from the three
        // written sessions.
        var providers = new[] { AICodingProvider.Claude, AICodingProvider.Codex, AICodingProvider.Gemini, AICodingProvider.Copilot };
        var sessions = AIMonthlyReportGenerator.ParseAllSessions(providers, m_root);
        var s1 = sessions.Single(s => s.SessionId == "s1");
        Assert.Equal(("Add login", 200L, 100L, 20L, 10L), (s1.ThreadTitle, s1.InputTokens, s1.OutputTokens, s1.CacheReadTokens, s1.CacheWriteTokens));
        var c1 = sessions.Single(s => s.SessionId == "c1");
        // c1's title skips the context message, its 70 input tokens come from the token_count
        // totals, and its 15 minutes run from the session_meta line, which also adds a timed
        // event, to the last assistant message.
        Assert.Equal(("Refactor the parser", 70L, TimeSpan.FromMinutes(15)), (c1.ThreadTitle, c1.InputTokens, c1.Duration));
        // The range spans the earliest and latest session start; folder names are month digits
        // followed by year digits.
        Assert.True(AIMonthlyReportGenerator.TryGetAvailableMonthRange(providers, m_root, out var min, out var max));
        Assert.Equal(("042026", "052026"), (min.FolderName, max.FolderName));

        var results = await AIMonthlyReportGenerator.GenerateReportsAsync(new AIMonthlyReportOptions
        {
            FromMonth = min, ToMonth = max, Providers = providers.ToList(), CollectionRoot = m_root, OutputRoot = m_dir.Combine("out")
        });

        // The earlier month holds s1 and c1, the later one s2, and each month folder gets three
        // files.
        Assert.Equal(new[] { ("042026", 2, 3), ("052026", 1, 3) }, results.Select(r => (r.Month.FolderName, r.SessionCount, r.FilesWritten.Count)));
        using var entries = JsonDocument.Parse(File.ReadAllText(m_dir.Combine("out", "042026", "worklogEntries.json")));
        // Titles are expected in this order, which is also the order of the sessions' starts.
        Assert.Equal(new[] { "Add login", "Refactor the parser" }, entries.RootElement.EnumerateArray().Select(e => e.GetProperty("title").GetString()));
        Assert.Equal("Repo.One", entries.RootElement[0].GetProperty("projectMappings")[0].GetString());
        // Only the earlier month has a prompt with a mail address, so its gdpr.json names it,
        // while the later month's file is an empty JSON array.
        Assert.Contains("bob@example.com", File.ReadAllText(m_dir.Combine("out", "042026", "gdpr.json")));
        Assert.Equal("[]", File.ReadAllText(m_dir.Combine("out", "052026", "gdpr.json")).Trim());
        // summary.md gets a heading per repo folder, here the last segment of s2's cwd.
        Assert.Contains("## Repo.Two", File.ReadAllText(m_dir.Combine("out", "052026", "summary.md")));
    }

    [Fact]
    public async Task PromptWorkLogWritesAFolderPerPromptAndTheExcelReadsIt()
    {
        var turns = AIPromptWorkLogGenerator.ParseAllTurns(new[] { AICodingProvider.Claude, AICodingProvider.Codex }, m_root);
        var first = turns.Single(t => t.UserPromptText == "Add a login form");
        // The first turn runs from its prompt to the tool_result line six minutes later; that line
        // has no prompt text, so it extends the turn instead of starting one.
        Assert.Equal((0, "Add login", TimeSpan.FromMinutes(6)), (first.TurnIndex, first.ThreadTitle, first.Duration));
        // The Edit line gives the file and the Bash line the command; the Write file goes to the
        // second turn.
        Assert.Equal(new[] { "src/Login.cs" }, first.FilesTouched);
        Assert.Equal(new[] { "dotnet test" }, first.CommandsRun);
        var codex = turns.Single(t => t.UserPromptText == "Refactor the parser");
        // The custom_tool_call patch names the file, and the command array joins with spaces.
        Assert.Equal(new[] { "src/Parser.cs" }, codex.FilesTouched);
        Assert.Equal(new[] { "bash -lc ls" }, codex.CommandsRun);
        // Two turns per transcript make six; c1's session_meta and context lines come before its
        // first prompt and belong to no turn.
        Assert.Equal(6, turns.Count);

        var output = m_dir.Combine("log");
        var raw = await AIPromptWorkLogGenerator.GenerateAsync(new AIPromptWorkLogOptions
        {
            OutputRoot = output, CollectionRoot = m_root, Providers = { AICodingProvider.Claude, AICodingProvider.Codex }
        });
        // Turns group by repo folder: s1 and c1 share Repo.One, s2 is Repo.Two.
        Assert.Equal(new[] { ("Repo.One", 4), ("Repo.Two", 2) }, raw.GroupBy(r => r.RepoFolderName).Select(g => (g.Key, g.Count())).OrderBy(g => g.Key));
        var folder = raw.First(r => r.RepoFolderName == "Repo.One").OutputDirectory;
        Assert.Contains("- `dotnet test`", File.ReadAllText(Path.Combine(folder, "PromptWorkSummary.md")));
        using (var workTime = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "WorkTime.json"))))
            Assert.Equal((360, 1080), (workTime.RootElement.GetProperty("aiWorkTimeSeconds").GetInt32(), workTime.RootElement.GetProperty("humanWorkTimeSeconds").GetInt32()));

        // This run with an analyzer keeps one provider and turns from the later month on, so only
        // s2's two turns qualify; with Force set, both are expected as written although the first
        // run wrote their folders already.
        var analyzed = await AIPromptWorkLogGenerator.GenerateAsync(new AIPromptWorkLogOptions
        {
            OutputRoot = output, CollectionRoot = m_root, Providers = { AICodingProvider.Claude }, Analyzer = AICodingProvider.Claude,
            FromDate = new DateTime(2026, 5, 1), Force = true
        });
        Assert.Equal(2, analyzed.Count(r => r.Written));
        var summary = File.ReadAllText(Path.Combine(analyzed[0].OutputDirectory, "PromptWorkSummary.md"));
        Assert.Contains("Fix the build", summary);
        // The summary must carry text that the scripted agent returns, showing the analyzer's
        // answer reached the file.
        Assert.Contains("by the claude stand-in", summary);

        // A WorkTime.json that is no JSON must be reported through the callback while the workbook
        // is still built from the other folders.
        m_dir.Write("log/Repo.Two/Prompt.broken/WorkTime.json", "{ not json");
        var messages = new List<string>();
        var excel = m_dir.Combine("worklog.xlsx");
        DevWorkLogExcelGenerator.Generate(output, null, null, excel, (_, message) => messages.Add(message));

        Assert.Contains(messages, m => m.StartsWith("Failed to parse") && m.Contains("Prompt.broken"));
        using var workbook = new XLWorkbook(excel);
        // A legend sheet, one sheet per month of the turns and a project sheet, in this order.
        Assert.Equal(new[] { "Legend", "2026-04", "2026-05", "By Project & Prompt" }, workbook.Worksheets.Select(w => w.Name));
        var day = workbook.Worksheet("2026-04").Row(4);
        // The expected cells give the row's weekday and two durations as hh:mm:ss text.
        Assert.Equal(("Monday", "00:36:00", "01:48:00"), (day.Cell(2).GetString(), day.Cell(3).GetString(), day.Cell(4).GetString()));
    }
}
