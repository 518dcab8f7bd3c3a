using System;

namespace Belveza.Development.AI;

/// <summary>
/// Describes a prompt to run through an installed upstream AI coding CLI.
/// </summary>
public sealed class AICodingInvocationOptions
{
    public AICodingInvocationOptions(
        AICodingProvider provider,
        string prompt,
        string workingDirectory,
        AICodingPermissionMode permissionMode =
            AICodingPermissionMode.Auto)
    {
        Provider = provider;
        // A null prompt fails here, while an empty one is only rejected later by the command
        // builders.
        Prompt = prompt ?? throw new ArgumentNullException(nameof(prompt));
        // Null means the current directory at construction time; a blank string is replaced later
        // during validation.
        WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory;
        PermissionMode = permissionMode;
    }

    public AICodingProvider Provider { get; }
    /// <summary>
    /// Settable because validation rewrites it to a single line without double quotes before any
    /// command is built.
    /// </summary>
    public string Prompt { get; set; }
    public string WorkingDirectory { get; set; }
    /// <summary>
    /// Defaults to Auto when not given, so callers get automatic approval unless they pass Manual.
    /// </summary>
    public AICodingPermissionMode PermissionMode { get; }
}

/// <summary>
/// Represents a command line that can be started in a terminal and shown
/// to the user before a prompt is executed.
/// </summary>
public sealed class AICodingCommand
{
    public AICodingCommand(
        string executable,
        string arguments,
        string workingDirectory,
        string displayCommandLine,
        string permissionSummary)
    {
        Executable = executable;
        Arguments = arguments;
        WorkingDirectory = workingDirectory;
        DisplayCommandLine = displayCommandLine;
        PermissionSummary = permissionSummary;
    }

    public string Executable { get; }
    public string Arguments { get; }
    public string WorkingDirectory { get; }
    public string DisplayCommandLine { get; }
    public string PermissionSummary { get; }
}
