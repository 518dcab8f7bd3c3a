namespace Belveza.Development.AI;

/// <summary>
/// Records which assistant command-line tools were found.
/// </summary>
public class AICodingToolAvailability
{
    /// <summary>
    /// The three-tool constructor always marks OpenCode as unavailable.
    /// </summary>
    public AICodingToolAvailability(bool claude, bool codex, bool gemini)
    {
        Claude = claude;
        Codex = codex;
        Gemini = gemini;
        OpenCode = false;
    }

    public AICodingToolAvailability(bool claude, bool codex, bool gemini, bool openCode)
    {
        Claude = claude;
        Codex = codex;
        Gemini = gemini;
        OpenCode = openCode;
    }

    public bool Claude { get; }
    public bool Codex { get; }
    public bool Gemini { get; }
    public bool OpenCode { get; }
}
