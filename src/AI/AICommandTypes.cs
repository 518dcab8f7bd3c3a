namespace Belveza.Development.AI;

/// <summary>
/// Describes how much tool/filesystem approval a provider should use.
/// </summary>
public enum AICodingPermissionMode
{
    /// <summary>
    /// Manual asks before tool use, Auto approves more of it, and Bypass skips approval; the exact
    /// meaning differs per provider, as DescribePermissionMode shows.
    /// </summary>
    Manual,
    Auto,
    Bypass,
    /// <summary>Older name of <see cref="Bypass"/>.</summary>
    YoloMode = Bypass,
    /// <summary>Older name of <see cref="Auto"/>.</summary>
    Automatic = Auto
}

/// <summary>
/// Represents a single command result from <see cref="AICodingTools"/>.
/// </summary>
public class AICommandResult
{
    public AICommandResult(int exitCode, string standardOutput, string standardError)
    {
        ExitCode = exitCode;
        StandardOutput = standardOutput;
        StandardError = standardError;
    }

    public int ExitCode { get; }
    public string StandardOutput { get; }
    public string StandardError { get; }

    /// <summary>
    /// True only for exit code zero; output on standard error alone does not mark a failure.
    /// </summary>
    public bool Success => ExitCode == 0;
}
