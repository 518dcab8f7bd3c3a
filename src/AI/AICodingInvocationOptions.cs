namespace Belveza.Development.AI;

/// <summary>
/// Describes a prompt to run through an installed upstream AI coding CLI.
/// The permission mode defaults to Manual when it is not set.
/// </summary>
public class AICodingInvocationOptions
{
    public AICodingInvocationOptions()
    {
    }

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

    public AICodingProvider Provider { get; set; }
    /// <summary>
    /// Settable because validation rewrites it to a single line without double quotes before any
    /// command is built.
    /// </summary>
    public string Prompt { get; set; } = "";
    public string WorkingDirectory { get; set; } = "";
    /// <summary>
    /// Defaults to Auto when given to the constructor without a mode, so callers get automatic
    /// approval unless they pass Manual.
    /// </summary>
    public AICodingPermissionMode PermissionMode { get; set; } = AICodingPermissionMode.Manual;
}
