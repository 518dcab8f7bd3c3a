/*
 * Wraps the AI coding CLIs behind static helpers that detect them with the Windows where command,
 * install them through cmd.exe or a global npm install, and build or run their command lines.
 * Every detection, install and Invoke call goes through RunProcess, which puts the exit code and
 * both output streams into an AICommandResult. Invocation goes through BuildInteractiveCommand or
 * BuildNonInteractiveCommand, which first run ValidateInvocationOptions to fill in and clean the
 * options. They then dispatch to a per-provider builder that maps the permission mode to that
 * CLI's flags and wraps the result in an AICodingCommand. Invoke runs the non-interactive command
 * with its output captured, while StartInteractiveInTerminal opens a visible cmd window that stays
 * open.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.Versioning;
using Svg;

namespace Belveza.Development.AI;

/// <summary>
/// Detects, installs and invokes the supported AI coding CLIs.
/// </summary>
public static class AICodingTools
{
    #region Install

    /// <summary>
    /// Runs the official Claude Code installer for Windows through cmd.exe.
    /// </summary>
    public static AICommandResult InstallClaude()
    {
        // Downloads the installer script into the temp directory, runs it, then deletes it. Each
        // && step runs only if the previous one exited with zero, so a failed download skips both
        // running and deleting. The result carries cmd.exe's exit code and output.
        return RunCmd("/c curl -fsSL https://claude.ai/install.cmd -o install.cmd && install.cmd && del install.cmd", 
            Path.GetTempPath());
    }

    /// <summary>
    /// Runs <c>npm install -g opencode-ai</c>.
    /// </summary>
    public static AICommandResult InstallOpenCode()
    {
        // Passes the package name directly rather than going through InstallViaNpm, but it is the
        // same name GetNpmPackageName returns for OpenCode.
        return RunNpm("install -g opencode-ai");
    }

    /// <summary>
    /// Installs the Gemini CLI with a global npm install of the package name from
    /// GetNpmPackageName.
    /// </summary>
    public static AICommandResult InstallGemini()
    {
        return InstallViaNpm(AICodingProvider.Gemini);
    }

    /// <summary>
    /// Detects whether the upstream Claude CLI is reachable on the current PATH.
    /// </summary>
    public static bool IsClaudeInstalled()
    {
        // A CLI counts as installed only when where finds it, so one installed outside the PATH
        // seen by this process reports false.
        return IsCommandOnPath("claude");
    }

    /// <summary>
    /// Detects whether the upstream Codex CLI is reachable on the current PATH.
    /// </summary>
    public static bool IsCodexInstalled()
    {
        return IsCommandOnPath("codex");
    }

    /// <summary>
    /// Detects whether the upstream Gemini CLI is reachable on the current PATH.
    /// </summary>
    public static bool IsGeminiInstalled()
    {
        return IsCommandOnPath("gemini");
    }

    /// <summary>
    /// Detects whether the upstream OpenCode CLI is reachable on the current PATH.
    /// </summary>
    public static bool IsOpenCodeInstalled()
    {
        // The command name checked here is the same executable the OpenCode builders launch.
        return IsCommandOnPath("opencode");
    }

    /// <summary>
    /// Returns installation state for every supported AI coding CLI.
    /// </summary>
    public static AICodingToolAvailability GetAvailability()
    {
        // Starts one where process per provider in sequence, so each call costs four process
        // launches.
        return new AICodingToolAvailability(
            IsClaudeInstalled(),
            IsCodexInstalled(),
            IsGeminiInstalled(),
            IsOpenCodeInstalled());
    }

    /// <summary>
    /// Returns whether the requested provider is installed and reachable on the current PATH.
    /// </summary>
    public static bool IsInstalled(AICodingProvider provider)
    {
        // Copilot falls to the default arm and raises ArgumentOutOfRangeException, as does any
        // value outside the enum.
        return provider switch
        {
            AICodingProvider.Claude => IsClaudeInstalled(),
            AICodingProvider.Codex => IsCodexInstalled(),
            AICodingProvider.Gemini => IsGeminiInstalled(),
            AICodingProvider.OpenCode => IsOpenCodeInstalled(),
            _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, null)
        };
    }

    /// <summary>
    /// Installs the requested provider using the upstream supported installation path.
    /// </summary>
    public static AICommandResult Install(AICodingProvider provider)
    {
        // Claude uses its installer script rather than npm, even though GetNpmPackageName also
        // maps it. Copilot and unknown values throw InvalidOperationException here instead of the
        // ArgumentOutOfRangeException used by the lookup methods.
        return provider switch
        {
            AICodingProvider.Claude => InstallClaude(),
            AICodingProvider.OpenCode => InstallOpenCode(),
            AICodingProvider.Codex or AICodingProvider.Gemini => InstallViaNpm(provider),
            _ => throw new InvalidOperationException($"Installation is not supported for {provider}.")
        };
    }

    public static bool IsNodeInstalled()
    {
        // Checks for npm rather than node because npm is what the install methods call. It runs
        // the same where test as the provider checks.
        return IsCommandOnPath("npm");
    }

    /// <summary>
    /// Returns the npm package name used to install the provider's CLI.
    /// </summary>
    public static string GetNpmPackageName(AICodingProvider provider)
    {
        // Used by InstallViaNpm, which appends the result unquoted to the npm command line.
        return provider switch
        {
            AICodingProvider.Claude => "@anthropic-ai/claude-code",
            AICodingProvider.Codex => "@openai/codex",
            AICodingProvider.Gemini => "@google/gemini-cli",
            AICodingProvider.OpenCode => "opencode-ai",
            _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, null)
        };
    }

    /// <summary>
    /// Returns the official homepage URL for the provider's CLI or agent.
    /// </summary>
    public static string GetHomepageUrl(AICodingProvider provider)
    {
        // Copilot and out-of-range values throw here, unlike GetUsageUrl, which returns null for
        // them.
        return provider switch
        {
            AICodingProvider.Claude => "https://claude.com/product/claude-code",
            AICodingProvider.Codex => "https://openai.com/codex/",
            AICodingProvider.Gemini => "https://geminicli.com/",
            AICodingProvider.OpenCode => "https://opencode.ai/",
            _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, null)
        };
    }

    /// <summary>
    /// Returns the provider's official API credit / billing URL, or null if none is configured.
    /// </summary>
    public static string? GetUsageUrl(AICodingProvider provider)
    {
        // OpenCode and Copilot return null, so callers must handle a missing usage link.
        return provider switch
        {
            AICodingProvider.Claude   => "https://console.anthropic.com/settings/usage",
            AICodingProvider.Codex    => "https://chatgpt.com/codex/cloud/settings/analytics",
            AICodingProvider.Gemini   => "https://aistudio.google.com/usage",
            _ => null
        };
    }

    /// <summary>
    /// Installs the provider's CLI globally through npm.
    /// </summary>
    public static AICommandResult InstallViaNpm(AICodingProvider provider)
    {
        // For Gemini this runs cmd.exe /c npm install -g followed by the Gemini package name. It
        // runs in the process's current directory because no working directory is passed.
        return RunNpm("install -g " + GetNpmPackageName(provider));
    }
    
    /// <summary>
    /// Returns the permission modes supported by the provider.
    /// </summary>
    public static string[] GetSupportedPermissionModes(
        AICodingProvider provider)
    {
        // The strings come from ToString on the enum, so they parse back with Enum.Parse. OpenCode
        // omits Bypass because its builders throw for it, and Copilot falls to a list with only
        // Manual.
        return provider switch
        {
            AICodingProvider.Claude =>
                [ AICodingPermissionMode.Manual.ToString(), AICodingPermissionMode.Auto.ToString(), 
                  AICodingPermissionMode.Bypass.ToString() ],
            AICodingProvider.Codex =>
                [ AICodingPermissionMode.Manual.ToString(), AICodingPermissionMode.Auto.ToString(),
                  AICodingPermissionMode.Bypass.ToString() ],
            AICodingProvider.Gemini =>
                [ AICodingPermissionMode.Manual.ToString(), AICodingPermissionMode.Auto.ToString(),
                  AICodingPermissionMode.Bypass.ToString() ],
            AICodingProvider.OpenCode =>
                [ AICodingPermissionMode.Manual.ToString(), AICodingPermissionMode.Auto.ToString() ],
            _ => [ AICodingPermissionMode.Manual.ToString() ]
        };
    }

    /// <summary>
    /// Explains how the selected permission mode is translated for the provider.
    /// </summary>
    public static string DescribePermissionMode(
        AICodingProvider provider,
        AICodingPermissionMode permissionMode)
    {
        // The result becomes the permission summary that CreateCommand stores. The inner defaults
        // only catch values outside the three named modes. OpenCode with Bypass would land in its
        // generic text, but its builders reject Bypass before describing it.
        return provider switch
        {
            AICodingProvider.Claude => permissionMode switch
            {
                AICodingPermissionMode.Manual => "Claude manual approval mode",
                AICodingPermissionMode.Auto => "Claude auto approval mode",
                AICodingPermissionMode.Bypass => "Claude bypassPermissions mode",
                _ => "Claude permission mode"
            },
            AICodingProvider.Codex => permissionMode switch
            {
                AICodingPermissionMode.Manual =>
                    "Codex workspace-write with ask-for-approval on-request",
                AICodingPermissionMode.Auto =>
                    "Codex workspace-write with ask-for-approval never",
                AICodingPermissionMode.Bypass =>
                    "Codex dangerous bypass of approvals and sandbox",
                _ => "Codex permission mode"
            },
            AICodingProvider.Gemini => permissionMode switch
            {
                AICodingPermissionMode.Manual =>
                    "Gemini --approval-mode default (prompts for every tool call)",
                AICodingPermissionMode.Auto =>
                    "Gemini --approval-mode auto_edit (auto-approves edits, prompts for the rest)",
                AICodingPermissionMode.Bypass =>
                    "Gemini --approval-mode yolo (auto-approves every tool call)",
                _ => "Gemini permission mode"
            },
            AICodingProvider.OpenCode => permissionMode switch
            {
                AICodingPermissionMode.Manual => "OpenCode default permission prompts",
                AICodingPermissionMode.Auto => "OpenCode auto-approve mode",
                _ => "OpenCode permission mode"
            },
            _ => $"{provider} permission mode"
        };
    }

    /// <summary>
    /// Builds the terminal command used to reopen the provider in interactive mode.
    /// </summary>
    public static AICodingCommand BuildInteractiveCommand(
        AICodingInvocationOptions options)
    {
        // Validation runs first and rewrites options in place. The builders can then assume a
        // single-line prompt with no double quotes and a non-empty working directory.
        ValidateInvocationOptions(options);

        // Copilot and unknown providers throw here, after validation has already changed the
        // options.
        return options.Provider switch
        {
            AICodingProvider.Claude => BuildClaudeInteractiveCommand(options),
            AICodingProvider.Codex => BuildCodexInteractiveCommand(options),
            AICodingProvider.Gemini => BuildGeminiInteractiveCommand(options),
            AICodingProvider.OpenCode => BuildOpenCodeInteractiveCommand(options),
            _ => throw new InvalidOperationException(
                $"Interactive invocation is not supported for {options.Provider}.")
        };
    }

    /// <summary>
    /// Builds the upstream CLI command for a non-interactive prompt run.
    /// </summary>
    public static AICodingCommand BuildNonInteractiveCommand(
        AICodingInvocationOptions options)
    {
        ValidateInvocationOptions(options);

        // Codex has no arm, so it throws along with Copilot. Only Claude, Gemini and OpenCode have
        // a non-interactive form.
        return options.Provider switch
        {
            AICodingProvider.Claude => BuildClaudeNonInteractiveCommand(options),
            AICodingProvider.Gemini => BuildGeminiNonInteractiveCommand(options),
            AICodingProvider.OpenCode => BuildOpenCodeNonInteractiveCommand(options),
            _ => throw new InvalidOperationException(
                $"Non-interactive invocation is not supported for {options.Provider}.")
        };
    }

    /// <summary>
    /// Runs a one-shot prompt through the configured upstream AI coding CLI.
    /// Codex is not supported for non-interactive runs.
    /// </summary>
    public static AICommandResult Invoke(
        AICodingInvocationOptions options)
    {
        // Validation happens inside this call, so a null or empty prompt throws before any process
        // starts.
        var commandLine = BuildNonInteractiveCommand(options);
        // The executable and arguments are joined again behind cmd /c, so cmd.exe resolves the
        // executable through its PATH search. The call blocks until the CLI exits and its output
        // has been fully read.
        return RunCmd($"/c {commandLine.Executable} {commandLine.Arguments}", commandLine.WorkingDirectory);
    }

    /// <summary>
    /// Opens an interactive Windows terminal session for the selected provider.
    /// </summary>
    public static void StartInteractiveInTerminal(
        AICodingInvocationOptions options)
    {
        var commandLine = BuildInteractiveCommand(options);
        // For example, Claude in Manual mode in C:\Work with the prompt fix it gives the inner
        // text cd /d "C:\Work" && claude --permission-mode manual "fix it", wrapped in one more
        // pair of quotes after /k. The cd /d command also switches drive, and /k leaves the window
        // open after the CLI exits.
        var arguments = "/k " + QuoteForCmd(
            $"cd /d {QuoteForCmdArgument(commandLine.WorkingDirectory)} && " +
            $"{commandLine.DisplayCommandLine}");
        // UseShellExecute is true and no stream is redirected, so the terminal gets its own
        // visible window and nothing is captured. The Process that Process.Start returns is
        // discarded, and the method returns at once.
        var startInfo = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = arguments,
            WorkingDirectory = commandLine.WorkingDirectory,
            UseShellExecute = true
        };

        Process.Start(startInfo);
    }

    private static bool IsCommandOnPath(string command)
    {
        // where exits with a nonzero code when it finds no match. The name is quoted so it passes
        // as one argument.
        AICommandResult result = RunProcess("where", EscapeArgument(command));
        // Output is required as well as exit code 0, so whitespace-only output counts as not
        // installed.
        return result.ExitCode == 0 && !string.IsNullOrWhiteSpace(result.StandardOutput);
    }

    private static AICommandResult RunCmd(string arguments, string? workingDir = null)
    {
        return RunProcess("cmd.exe", arguments, workingDir);
    }

    private static AICommandResult RunNpm(string arguments, string? workingDir = null)
    {
        return RunCmd("/c npm " + arguments, workingDir);
    }

    /// <summary>
    /// Runs a hidden child process with both streams redirected and blocks until it exits.
    /// </summary>
    private static AICommandResult RunProcess(string fileName, string arguments, string? workingDir = null)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            WorkingDirectory = string.IsNullOrWhiteSpace(workingDir) ? Environment.CurrentDirectory : workingDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        try
        {
            using Process process = Process.Start(startInfo)!;
            // Both streams start reading before the wait, so a child that fills one pipe buffer
            // cannot stall while the other is being drained.
            Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync();
            Task<string> stderrTask = process.StandardError.ReadToEndAsync();

            process.WaitForExit();
            // Waiting on both read tasks after exit makes sure the returned text holds all the
            // output.
            Task.WaitAll(stdoutTask, stderrTask);

            return new AICommandResult(process.ExitCode, stdoutTask.Result, stderrTask.Result);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Only Win32Exception from starting the process is translated. A nonzero exit code is
            // not an exception and comes back in the result.
            throw new InvalidOperationException(
                fileName + " executable was not found. Please ensure it is available on PATH.", ex);
        }
    }
    #endregion

    #region Command line access to AI coding

    private static void ValidateInvocationOptions(AICodingInvocationOptions options)
    {
        // Called by both Build methods. The options object is changed in place, so afterwards the
        // caller's instance holds the default directory and the cleaned prompt.
        if (options == null)
            throw new ArgumentNullException(nameof(options));

        // Checked before normalisation, so a prompt made only of line breaks and spaces is
        // rejected here.
        if (string.IsNullOrWhiteSpace(options.Prompt))
            throw new ArgumentException("Prompt must not be empty.", nameof(options));

        // The default is Environment.CurrentDirectory at validation time, stored back into
        // options.
        if (string.IsNullOrWhiteSpace(options.WorkingDirectory))
            options.WorkingDirectory = Environment.CurrentDirectory;

        // Windows paths never contain a double quote; one would close the quoted
        // directory on the cmd.exe command line.
        if (options.WorkingDirectory.Contains('"'))
            throw new ArgumentException("Working directory must not contain double quotes.", nameof(options));

        // A double quote would close the quoted prompt on the cmd.exe command line.
        options.Prompt = NormalizePromptWhitespace(options.Prompt).Replace('"', '\'');
    }

    // Strip any line breaks from the prompt before it's embedded in a cmd.exe command
    // line: cmd runs the whole argv as one space-separated line, so a newline or carriage
    // return would otherwise terminate the command at that point and any following text
    // would be run as a (broken) separate command.
    private static string NormalizePromptWhitespace(string prompt)
    {
        // CRLF is replaced first so it becomes one space, then lone CR and LF. For example
        // "a\r\n\r\nb" becomes "a  b".
        string normalized = prompt.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
        // Loops until no double space remains, so "a  b" becomes "a b" and any run of spaces
        // collapses to one. Tabs are left unchanged.
        while (normalized.Contains("  "))
        {
            normalized = normalized.Replace("  ", " ");
        }

        // Trim removes leading and trailing whitespace of any kind, so a prompt that ended in a
        // newline keeps no trailing space.
        return normalized.Trim();
    }

    private static AICodingCommand BuildClaudeInteractiveCommand(
        AICodingInvocationOptions options)
    {
        // The prompt follows the mode flag as a quoted positional argument, the same as in the
        // non-interactive form.
        string mode = GetClaudePermissionMode(options.PermissionMode);
        string arguments = $"--permission-mode {mode} {EscapeArgument(options.Prompt)}";

        return CreateCommand(
            "claude",
            arguments,
            options.WorkingDirectory,
            DescribePermissionMode(options.Provider, options.PermissionMode));
    }

    private static AICodingCommand BuildClaudeNonInteractiveCommand(
        AICodingInvocationOptions options)
    {
        string mode = GetClaudePermissionMode(options.PermissionMode);
        // The only difference from the interactive Claude command is the leading -p flag.
        string arguments =
            $"-p --permission-mode {mode} {EscapeArgument(options.Prompt)}";

        return CreateCommand(
            "claude",
            arguments,
            options.WorkingDirectory,
            DescribePermissionMode(options.Provider, options.PermissionMode));
    }

    private static AICodingCommand BuildCodexInteractiveCommand(
        AICodingInvocationOptions options)
    {
        // Bypass uses one flag in place of both the sandbox and approval flags. The other modes
        // share workspace-write and differ only in approval policy.
        string arguments;

        if (options.PermissionMode == AICodingPermissionMode.Bypass)
        {
            // -C passes the working directory to Codex as an argument, besides the cd /d that
            // StartInteractiveInTerminal runs first.
            arguments =
                "--dangerously-bypass-approvals-and-sandbox " +
                $"-C {EscapeArgument(options.WorkingDirectory)} " +
                $"{EscapeArgument(options.Prompt)}";
        }
        else
        {
            // Auto maps to never, and every other value, Manual included, maps to on-request,
            // matching DescribePermissionMode's text.
            string approvalMode = options.PermissionMode == AICodingPermissionMode.Auto
                ? "never"
                : "on-request";

            arguments =
                "--sandbox workspace-write " +
                $"--ask-for-approval {approvalMode} " +
                $"-C {EscapeArgument(options.WorkingDirectory)} " +
                $"{EscapeArgument(options.Prompt)}";
        }

        return CreateCommand(
            "codex",
            arguments,
            options.WorkingDirectory,
            DescribePermissionMode(options.Provider, options.PermissionMode));
    }
    
    private static AICodingCommand BuildGeminiInteractiveCommand(
        AICodingInvocationOptions options)
    {
        string approval = GetGeminiApprovalMode(options.PermissionMode);
        // Differs from the non-interactive Gemini command only in --prompt-interactive versus
        // --prompt.
        string arguments = $"--approval-mode {approval} --prompt-interactive {EscapeArgument(options.Prompt)}";

        return CreateCommand(
            "gemini",
            arguments,
            options.WorkingDirectory,
            DescribePermissionMode(options.Provider, options.PermissionMode));
    }

    private static AICodingCommand BuildGeminiNonInteractiveCommand(
        AICodingInvocationOptions options)
    {
        string approval = GetGeminiApprovalMode(options.PermissionMode);
        string arguments = $"--approval-mode {approval} --prompt {EscapeArgument(options.Prompt)}";

        return CreateCommand(
            "gemini",
            arguments,
            options.WorkingDirectory,
            DescribePermissionMode(options.Provider, options.PermissionMode));
    }

    private static string GetGeminiApprovalMode(AICodingPermissionMode permissionMode)
    {
        // Values outside the three named modes fall back to default, the mode
        // DescribePermissionMode describes as prompting for every tool call.
        return permissionMode switch
        {
            AICodingPermissionMode.Manual => "default",
            AICodingPermissionMode.Auto => "auto_edit",
            AICodingPermissionMode.Bypass => "yolo",
            _ => "default"
        };
    }
    
    private static AICodingCommand BuildOpenCodeInteractiveCommand(
        AICodingInvocationOptions options)
    {
        // Bypass is rejected here even though GetSupportedPermissionModes omits it for OpenCode,
        // because a caller can still set it directly.
        if (options.PermissionMode == AICodingPermissionMode.Bypass)
            throw new InvalidOperationException(
                "OpenCode does not expose a distinct bypass permission mode.");

        // The working directory comes first as a quoted positional argument, then --prompt, and
        // --auto goes last when Auto is selected.
        string arguments = $"{EscapeArgument(options.WorkingDirectory)} --prompt {EscapeArgument(options.Prompt)}";

        if (options.PermissionMode == AICodingPermissionMode.Auto)
        {
            arguments += " --auto";
        }

        return CreateCommand(
            "opencode",
            arguments,
            options.WorkingDirectory,
            DescribePermissionMode(options.Provider, options.PermissionMode));
    }

    private static AICodingCommand BuildOpenCodeNonInteractiveCommand(
        AICodingInvocationOptions options)
    {
        if (options.PermissionMode == AICodingPermissionMode.Bypass)
            throw new InvalidOperationException(
                "OpenCode does not expose a distinct bypass permission mode.");

        // The order is run, an optional --auto, then the quoted prompt. No directory is passed
        // because Invoke starts the process in it.
        string arguments = "run";

        if (options.PermissionMode == AICodingPermissionMode.Auto)
        {
            arguments += " --auto";
        }

        arguments += $" {EscapeArgument(options.Prompt)}";

        return CreateCommand(
            "opencode",
            arguments,
            options.WorkingDirectory,
            DescribePermissionMode(options.Provider, options.PermissionMode));
    }

    private static string GetClaudePermissionMode(
        AICodingPermissionMode permissionMode)
    {
        // Unknown values fall back to manual. The three strings are the values placed after
        // --permission-mode.
        return permissionMode switch
        {
            AICodingPermissionMode.Manual => "manual",
            AICodingPermissionMode.Auto => "auto",
            AICodingPermissionMode.Bypass => "bypassPermissions",
            _ => "manual"
        };
    }

    private static AICodingCommand CreateCommand(
        string executable,
        string arguments,
        string workingDirectory,
        string permissionSummary)
    {
        // The display line is just the executable and arguments joined by a space.
        // StartInteractiveInTerminal runs this string and Invoke builds the same text, so the
        // arguments must already be quoted.
        return new AICodingCommand(
            executable,
            arguments,
            workingDirectory,
            $"{executable} {arguments}",
            permissionSummary);
    }

    private static string EscapeArgument(string value)
    {
        // Wraps the value in double quotes and backslash-escapes embedded quotes. Prompts and
        // directories arrive without quotes after validation, so for them only the surrounding
        // pair is added, as fix it becomes "fix it".
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    private static string QuoteForCmd(string value)
    {
        // Adds the outer quote pair around the whole /k command text, so cmd.exe takes cd and the
        // CLI call as one command string.
        return $"\"{value}\"";
    }

    private static string QuoteForCmdArgument(string value)
    {
        // Quotes the directory for cd /d. Validation has already made sure it contains no double
        // quote.
        return $"\"{value}\"";
    }

    #endregion
}
