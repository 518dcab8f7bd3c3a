/*
 * Adds a three-flag constructor that forwards false as a fourth flag, plus short read-only aliases
 * for the installed-tool properties.
 */
namespace Belveza.Development.AI;

public partial class AICodingToolAvailability
{
    public AICodingToolAvailability(bool claude, bool codex, bool gemini)
        : this(claude, codex, gemini, false)
    {
    }

    public bool Claude => IsClaudeInstalled;
    public bool Codex => IsCodexInstalled;
    public bool Gemini => IsGeminiInstalled;
    public bool OpenCode => IsOpenCodeInstalled;
}
