/*
 * Holds the outcome of one CLI run: captured output and error text, the exit code, and Success,
 * which RunAsync sets to true for exit code zero.
 */
namespace Belveza.Development.AI;

public class AICliInvocationResult
{
	public bool Success { get; }

	public string StandardOutput { get; }

	public string StandardError { get; }

	public int ExitCode { get; }

	public AICliInvocationResult(bool success, string standardOutput, string standardError, int exitCode)
	{
		Success = success;
		StandardOutput = standardOutput;
		StandardError = standardError;
		ExitCode = exitCode;
	}
}
