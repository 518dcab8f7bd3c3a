/*
 * Holds a fixed snapshot of whether the Claude, Codex, Gemini and OpenCode CLIs were found, set
 * once through the constructor and read through get-only properties.
 */
namespace Belveza.Development.AI;

/// <summary>
/// Describes whether each supported AI coding CLI is installed and reachable.
/// </summary>
public sealed partial class AICodingToolAvailability
{
    public AICodingToolAvailability(
        bool isClaudeInstalled,
        bool isCodexInstalled,
        bool isGeminiInstalled,
        bool isOpenCodeInstalled)
    {
        IsClaudeInstalled = isClaudeInstalled;
        IsCodexInstalled = isCodexInstalled;
        IsGeminiInstalled = isGeminiInstalled;
        IsOpenCodeInstalled = isOpenCodeInstalled;
    }

    public bool IsClaudeInstalled { get; }
    public bool IsCodexInstalled { get; }
    public bool IsGeminiInstalled { get; }
    public bool IsOpenCodeInstalled { get; }
}
