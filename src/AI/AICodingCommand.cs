/*
 * Immutable description of a process to launch: the executable is required, while a null
 * arguments, working directory or permission summary becomes empty text.
 */
namespace Belveza.Development.AI;

public class AICodingCommand
{
    public AICodingCommand(
        string executable,
        string arguments,
        string workingDirectory,
        string displayCommandLine,
        string permissionSummary)
    {
        Executable = executable ?? throw new ArgumentNullException(nameof(executable));
        Arguments = arguments ?? "";
        WorkingDirectory = workingDirectory ?? "";
        // With no display text, the executable name is shown instead.
        DisplayCommandLine = displayCommandLine ?? executable;
        PermissionSummary = permissionSummary ?? "";
    }

    public string Executable { get; }
    public string Arguments { get; }
    public string WorkingDirectory { get; }
    public string DisplayCommandLine { get; }
    public string PermissionSummary { get; }
}
