/*
 * Exercises the AI tooling against scripts under Repo.Stubs/ai, a real npm and a throwaway home
 * folder. It covers detecting and installing CLIs, building and running commands, reading models,
 * locating, exporting and collecting caches, spotting new session ids, and naming repo folders and
 * prompts. Every test runs in a fresh TempDir with HOME pointed into it, and tests that need the
 * scripts call UseStandIns first. Dispose undoes every environment change, and the Serial
 * collection keeps these process-wide changes from overlapping with other tests.
 */
using System.IO.Compression;
using System.Text.Json;
using Belveza.Development.AI;
using Xunit;

namespace Belveza.Development.Tests;

/// <summary>
/// Sets PATH and HOME for the AI CLI stand-ins and the caches, and puts both back afterwards.
/// </summary>
[Collection("Serial")]
public sealed class AICodingToolTests : IDisposable
{
    private readonly TempDir m_dir = new();
    /// <summary>
    /// Field initializers run before the constructor body, so m_home captures the process's own
    /// HOME, not the temp one set below; Dispose puts both captured values back, which deletes a
    /// variable that was unset.
    /// </summary>
    private readonly string? m_path = Environment.GetEnvironmentVariable("PATH");
    private readonly string? m_home = Environment.GetEnvironmentVariable("HOME");

    public AICodingToolTests()
    {
        // The cache test expects its roots below this folder, for example home/.claude.
        Environment.SetEnvironmentVariable("HOME", m_dir.Combine("home"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", m_path);
        Environment.SetEnvironmentVariable("HOME", m_home);
        // Only the terminal test sets this variable; clearing it keeps it from reaching later
        // tests.
        Environment.SetEnvironmentVariable("AI_CLI_LOG", null);
        m_dir.Dispose();
    }

    /// <summary>
    /// Prepends the script folder so its entries are found before any real CLI of the same name,
    /// while the original PATH still follows for every other tool.
    /// </summary>
    private void UseStandIns() => Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo.Stubs, "ai") + Path.PathSeparator + m_path);

    [Fact]
    public void DetectsTheCliOnPathAndInstallsOneThroughNpm()
    {
        var bin = m_dir.Combine("bin");
        Directory.CreateDirectory(bin);
        // A symbolic link named claude to the ai_cli script is the only CLI placed on PATH, so the
        // availability tuple expects just its flag; this holds only if the machine's own PATH
        // carries none of the other three.
        File.CreateSymbolicLink(Path.Combine(bin, "claude"), Path.Combine(Repo.Stubs, "ai", "ai_cli"));
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + m_path);

        Assert.True(AICodingTools.IsInstalled(AICodingProvider.Claude));
        var availability = AICodingTools.GetAvailability();
        Assert.Equal((true, false, false, false), (availability.Claude, availability.Codex, availability.Gemini, availability.OpenCode));
        // The test needs Node on the machine, for this check and for the npm install below.
        Assert.True(AICodingTools.IsNodeInstalled());

        // npm is real; its global prefix is a folder of the test's.
        var prefix = m_dir.Combine("npm");
        // NPM_CONFIG_PREFIX sends npm's global install into the test folder; the finally clears it
        // even when Install throws or the assertion fails.
        Environment.SetEnvironmentVariable("NPM_CONFIG_PREFIX", prefix);
        try
        {
            var install = AICodingTools.Install(AICodingProvider.Gemini);
            Assert.True(install.Success, install.StandardError);
        }
        finally
        {
            Environment.SetEnvironmentVariable("NPM_CONFIG_PREFIX", null);
        }
        // npm puts global executables in the prefix's bin folder, so that folder goes first on
        // PATH before IsGeminiInstalled is asked.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(prefix, "bin") + Path.PathSeparator + bin + Path.PathSeparator + m_path);
        Assert.True(AICodingTools.IsGeminiInstalled());
    }

    [Fact]
    public void InvokeFlattensThePromptAndPassesThePermissionFlags()
    {
        UseStandIns();
        var work = m_dir.Combine("work");
        Directory.CreateDirectory(work);

        // The prompt holds double quotes, a CRLF and a run of spaces; the expected prompt shows
        // each double quote turned into a single quote and the break and spaces collapsed to one
        // space.
        var result = AICodingTools.Invoke(new AICodingInvocationOptions(AICodingProvider.OpenCode, "Fix \"this\"\r\nand   that", work));

        Assert.True(result.Success, result.StandardError);
        // The script answers with a JSON report of the CLI name, working folder, flags and prompt
        // it received.
        using var report = JsonDocument.Parse(result.StandardOutput);
        Assert.Equal("opencode", report.RootElement.GetProperty("cli").GetString());
        Assert.Equal(work, report.RootElement.GetProperty("cwd").GetString());
        // With no permission mode given, the flags are exactly the one --auto element.
        Assert.Equal("[\"--auto\"]", report.RootElement.GetProperty("flags").GetRawText());
        Assert.Equal("Fix 'this' and that", report.RootElement.GetProperty("prompt").GetString());
        // BuildNonInteractiveCommand only composes the command, so no script runs here; YoloMode
        // maps to the approval-mode flag and the prompt is quoted.
        Assert.Equal("gemini --approval-mode yolo --prompt \"go\"", AICodingTools.BuildNonInteractiveCommand(
            new AICodingInvocationOptions { Provider = AICodingProvider.Gemini, Prompt = "go", PermissionMode = AICodingPermissionMode.YoloMode }).DisplayCommandLine);
    }

    [Fact]
    public void RefusesAnEmptyPromptBypassForOpenCodeAndANonInteractiveCodex()
    {
        // A whitespace-only prompt is an ArgumentException, while an unsupported combination is an
        // InvalidOperationException: bypass for OpenCode, and a non-interactive Codex command with
        // the default mode.
        Assert.Throws<ArgumentException>(() => AICodingTools.BuildInteractiveCommand(new AICodingInvocationOptions(AICodingProvider.Claude, " ", m_dir.Path)));
        Assert.Throws<InvalidOperationException>(() => AICodingTools.Invoke(new AICodingInvocationOptions(AICodingProvider.OpenCode, "go", m_dir.Path, AICodingPermissionMode.Bypass)));
        Assert.Throws<InvalidOperationException>(() => AICodingTools.BuildNonInteractiveCommand(new AICodingInvocationOptions(AICodingProvider.Codex, "go", m_dir.Path)));
        Assert.DoesNotContain("Bypass", AICodingTools.GetSupportedPermissionModes(AICodingProvider.OpenCode));
        Assert.Equal("Codex dangerous bypass of approvals and sandbox", AICodingTools.DescribePermissionMode(AICodingProvider.Codex, AICodingPermissionMode.Bypass));
    }

    [Fact]
    public void StartInteractiveInTerminalRunsTheCliInTheWorkingFolder()
    {
        UseStandIns();
        var log = m_dir.Combine("cli.log");
        Environment.SetEnvironmentVariable("AI_CLI_LOG", log);
        var work = m_dir.Combine("work");
        Directory.CreateDirectory(work);

        AICodingTools.StartInteractiveInTerminal(new AICodingInvocationOptions(AICodingProvider.Claude, "review", work));

        // The terminal is started without waiting, so the test polls for the log up to 100 times
        // at 100 ms, about ten seconds, before reading it.
        for (var i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(100);
        using var report = JsonDocument.Parse(File.ReadAllText(log));
        Assert.Equal(("claude", work, "review"), (report.RootElement.GetProperty("cli").GetString(), report.RootElement.GetProperty("cwd").GetString(), report.RootElement.GetProperty("prompt").GetString()));
        // Here the flag and its value arrive as one element, unlike the single --auto of the
        // invoke test.
        Assert.Equal("[\"--permission-mode auto\"]", report.RootElement.GetProperty("flags").GetRawText());
    }

    [Fact]
    public void ModelsAreReadFromTheClis()
    {
        UseStandIns();

        // Both model lists are expected exactly in this order.
        Assert.Equal(new[] { "claude-haiku-4-5", "claude-opus-4-1", "claude-sonnet-4-5" }, AICodingModelLocator.Locate(AICodingProvider.Claude));
        Assert.Equal(new[] { "anthropic/claude-sonnet-4-5", "google/gemini-2.5-pro", "openai/gpt-5" }, AICodingModelLocator.Locate(AICodingProvider.OpenCode));
    }

    [Fact]
    public void CachesAreLocatedMeasuredExportedAndCollected()
    {
        m_dir.Write("home/.claude/settings.json", "{}");
        // The files hold 2 and 16 characters, the braces and the one-line JSON with its newline,
        // which is where the expected 2 files and 18 bytes come from.
        m_dir.Write("home/.claude/projects/p/s1.jsonl", "{\"type\":\"user\"}\n");

        var cache = AICacheLocator.Locate(AICodingProvider.Claude);
        Assert.Equal(m_dir.Combine("home", ".claude"), cache.RootPath);
        Assert.Equal((2, 18L), (cache.GetFileCount(), cache.GetSizeInBytes()));
        // No .codex folder was written, so that cache does not exist, and ExportToZip for it
        // throws DirectoryNotFoundException below.
        Assert.False(AICacheLocator.Locate(AICodingProvider.Codex).Exists);

        // Zip entries are relative to the cache root with forward slashes; sorting them makes the
        // check independent of archive order.
        var zip = Assert.Single(AICacheExporter.Export(new[] { AICodingProvider.Claude }, m_dir.Combine("export"), AICacheExportFormat.Zip));
        using (var archive = ZipFile.OpenRead(zip.DestinationPath))
            Assert.Equal(new[] { "projects/p/s1.jsonl", "settings.json" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));
        var folder = AICacheExporter.ExportToDirectory(AICodingProvider.Claude, m_dir.Combine("export"));
        Assert.Equal(2, folder.CopiedFileCount);
        // ExportToDirectory copies into a subfolder named after the provider and keeps the
        // relative layout.
        Assert.True(File.Exists(m_dir.Combine("export", "Claude", "projects", "p", "s1.jsonl")));
        Assert.Throws<DirectoryNotFoundException>(() => AICacheExporter.ExportToZip(AICodingProvider.Codex, m_dir.Combine("export")));

        // Collected caches are laid out as root, machine, provider folder; PC2 is made first yet
        // the names are expected as PC1, PC2, and for PC1 only the opencode folder counts as
        // existing.
        Directory.CreateDirectory(m_dir.Combine("collected", "PC2", ".codex"));
        Directory.CreateDirectory(m_dir.Combine("collected", "PC1", "opencode"));
        Assert.Equal(new[] { "PC1", "PC2" }, AICollectedCacheLocator.GetMachineNames(m_dir.Combine("collected")));
        Assert.Equal(new[] { AICodingProvider.OpenCode }, AICollectedCacheLocator.LocateAllForMachine("PC1", m_dir.Combine("collected")).Where(r => r.Exists).Select(r => r.Provider));
    }

    [Fact]
    public async Task NewClaudeAndCodexSessionIdsAreFoundButNotOlderOnes()
    {
        var work = m_dir.Combine("work");
        // launched sits one second in the past so files written below fall after it, and the old
        // file is dated five minutes before that.
        var launched = DateTime.UtcNow.AddSeconds(-1);
        var old = m_dir.Write("home/.claude/projects/w/old-session.jsonl", JsonSerializer.Serialize(new { type = "user", cwd = work }) + "\n");
        File.SetLastWriteTimeUtc(old, launched.AddMinutes(-5));
        // Only the old file exists, so nothing can be found; the 500 ms token ends the wait well
        // before the five-second timeout, and the result must be null.
        using (var none = new CancellationTokenSource(500))
            Assert.Null(await AICodingSessionIdLocator.TryDetectNewSessionIdAsync(AICodingProvider.Claude, work, launched, TimeSpan.FromSeconds(5), none.Token));

        // The trailing slash on cwd checks that the working folder still matches despite it; the
        // Claude id is expected from the file name, the Codex id from the session_meta payload.
        m_dir.Write("home/.claude/projects/w/new-session.jsonl", JsonSerializer.Serialize(new { type = "user", cwd = work + "/" }) + "\n");
        m_dir.Write("home/.codex/sessions/2026/12/13/rollout-1.jsonl", JsonSerializer.Serialize(new { type = "session_meta", payload = new { id = "codex-id", cwd = work } }) + "\n");

        Assert.Equal("new-session", await AICodingSessionIdLocator.TryDetectNewSessionIdAsync(AICodingProvider.Claude, work, launched, TimeSpan.FromSeconds(5)));
        Assert.Equal("codex-id", await AICodingSessionIdLocator.TryDetectNewSessionIdAsync(AICodingProvider.Codex, work, launched, TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void RepoFolderNamesAndComposedPrompts()
    {
        // The expected name joins the folders below C:\Entwicklung with dots and ignores the
        // trailing backslash, while D:\src\Other yields just Other.
        Assert.Equal("Group.Some.Api.Client", AIRepoFolderNameResolver.Resolve(@"C:\Entwicklung\Group\Some.Api\Client\"));
        Assert.Equal("Other", AIRepoFolderNameResolver.Resolve(@"D:\src\Other"));
        // As the expected string shows, Compose trims the instructions, puts a separator block
        // with blank lines before the request and swaps its double quotes for single ones.
        Assert.Equal("Be brief\r\n\r\n--- Your request: ---\r\n\r\nSay 'hi'", AICodingPromptComposer.Compose(" Be brief ", "Say \"hi\""));
    }
}
