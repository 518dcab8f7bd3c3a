/*
 * Holds the outcome of one Ant build run for a named project: the process exit code plus captured
 * output and error text, where success means exit code zero.
 */
namespace Belveza.Development
{
    public class AntBuildResult
    {
        public AntBuildResult(string projectName, int exitCode, string standardOutput, string standardError)
        {
            ProjectName = projectName;
            ExitCode = exitCode;
            StandardOutput = standardOutput;
            StandardError = standardError;
        }

        public string ProjectName { get; }
        public int ExitCode { get; }
        public string StandardOutput { get; }
        public string StandardError { get; }
        public bool Success => ExitCode == 0;
    }
}
