namespace Belveza.Development.AI;

/// <summary>
/// The permission mode defaults to Manual when it is not set.
/// </summary>
public class AICodingInvocationOptions
{
    public AICodingProvider Provider { get; set; }
    public string Prompt { get; set; } = "";
    public string WorkingDirectory { get; set; } = "";
    public AICodingPermissionMode PermissionMode { get; set; } = AICodingPermissionMode.Manual;
}
