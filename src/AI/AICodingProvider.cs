namespace Belveza.Development.AI;

/// <summary>
/// Identifies a supported AI coding CLI tool.
/// </summary>
public enum AICodingProvider
{
    /// <summary>
    /// Switches over this enum throw for unlisted values, so a new member needs a case in every
    /// provider switch.
    /// </summary>
    Claude,
    Codex,
    Gemini,
    OpenCode,
    Copilot
}
