/*
 * Holds the data for one .NET project file, meaning its path, folder, name and build format, along
 * with the outcome of building it. In that outcome, Success means the exit code was zero.
 */
namespace Belveza.Development.DotNet
{
	public sealed class DotNetProject
	{
		public DotNetProject(string projectFile, DotNetProjectFormat format)
		{
			ProjectFile = projectFile;
			ProjectPath = Path.GetDirectoryName(projectFile)!;
			// For example, C:\src\App\App.csproj gives the Name App and the ProjectPath
			// C:\src\App.
			Name = Path.GetFileNameWithoutExtension(projectFile);
			Format = format;
		}

		public string Name { get; }
		public string ProjectFile { get; }
		public string ProjectPath { get; }
		public DotNetProjectFormat Format { get; }

		public override string ToString() => ProjectFile;
	}

	public sealed class DotNetBuildResult
	{
		public DotNetBuildResult(string projectName, int exitCode, string standardOutput, string standardError)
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
