/*
 * Holds the exit code and captured output and error text of a finished Docker command, where exit
 * code zero counts as success.
 */
namespace Belveza.Development.Docker
{
  public class DockerCommandResult
  {
    public DockerCommandResult(int exitCode, string standardOutput, string standardError)
    {
      ExitCode = exitCode;
      StandardOutput = standardOutput;
      StandardError = standardError;
    }

    public int ExitCode { get; }
    public string StandardOutput { get; }
    public string StandardError { get; }
    public bool Success => ExitCode == 0;
  }
}
