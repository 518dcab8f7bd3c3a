/*
 * Finds .csproj, .vbproj and .vcxproj projects and builds or publishes them one at a time.
 * Projects can come from a solution file, from a folder that holds one, or from a plain folder
 * tree. Each project's format is read from its root Sdk attribute when the project is collected.
 * SDK-style projects then go to the dotnet CLI, and all others go to the MSBuild.exe that
 * MSBuildLocator finds. Both routes run through StreamingCommandRunner with the project folder as
 * the working directory, and the batch overload stops after the first project that fails.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Belveza.Development.DotNet
{
	public sealed class DotNetProjectBuilder
	{
		private static readonly string[] s_extensions = [".csproj", ".vbproj", ".vcxproj"];

		/// <summary>
		/// Matches text .sln lines such as Project("{...}") = "App", "src\App\App.csproj", "{...}"
		/// and captures the second quoted path. Entries whose path has another extension, such as
		/// solution folders, do not match.
		/// </summary>
		private static readonly Regex s_solutionProjectLine = new Regex(
			@"^Project\(.*?\)\s*=\s*""[^""]*"",\s*""([^""]+\.(?:csproj|vbproj|vcxproj))""",
			RegexOptions.IgnoreCase | RegexOptions.Compiled);

		/// <summary>
		/// Folder names skipped during the tree walk, compared without regard to case, so build
		/// output, version-control and package folders are not searched for project files.
		/// </summary>
		private static readonly HashSet<string> s_skipDirs = new(StringComparer.OrdinalIgnoreCase)
		{
			"bin", "obj", ".git", ".svn", ".vs", "node_modules", "packages"
		};

		/// <summary>
		/// True when the path points directly at a .sln or .slnx file.
		/// </summary>
		public static bool IsSolutionFile(string path) =>
			!string.IsNullOrWhiteSpace(path)
			&& (path.EndsWith(".sln", StringComparison.OrdinalIgnoreCase)
				|| path.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase))
			&& File.Exists(path);

		/// <summary>
		/// True when the path is a .sln/.slnx file, a directory containing one,
		/// or a directory tree containing project files.
		/// </summary>
		public static bool IsVisualStudioWorkspace(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
				return false;

			if (IsSolutionFile(path))
				return true;

			if (!Directory.Exists(path))
				return false;

			bool hasSolution = Directory.EnumerateFiles(path, "*.sln", SearchOption.TopDirectoryOnly).Any()
				|| Directory.EnumerateFiles(path, "*.slnx", SearchOption.TopDirectoryOnly).Any();

			if (hasSolution)
				return true;

			// When there is no top-level solution, a project file at any depth counts. Extensions
			// are tried in order, and each search stops at its first hit. Unlike
			// CollectFromDirectoryRecursive, this search does not skip the folders in s_skipDirs.
			return s_extensions.Any(ext =>
				Directory.EnumerateFiles(path, "*" + ext, SearchOption.AllDirectories).Any());
		}

		/// <summary>
		/// A path that is a solution file is read directly. For a folder, a top-level .sln is
		/// preferred over a .slnx, and the tree is walked only when neither exists. If there are
		/// several .sln files, the first one the enumeration returns is used, and this code does
		/// not sort them.
		/// </summary>
		public IList<DotNetProject> Collect(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
				throw new ArgumentNullException(nameof(path));

			if (IsSolutionFile(path))
				return CollectFromSolution(path);

			if (!Directory.Exists(path))
				throw new DirectoryNotFoundException("Path not found: " + path);

			string? solutionFile = Directory.EnumerateFiles(path, "*.sln", SearchOption.TopDirectoryOnly).FirstOrDefault()
				?? Directory.EnumerateFiles(path, "*.slnx", SearchOption.TopDirectoryOnly).FirstOrDefault();

			return solutionFile != null
				? CollectFromSolution(solutionFile)
				: CollectFromDirectory(path);
		}

		/// <summary>
		/// Projects are returned in solution-file order, not sorted. Entries whose file is missing
		/// on disk are dropped, and a project listed twice appears twice.
		/// </summary>
		private IList<DotNetProject> CollectFromSolution(string solutionFile)
		{
			string solutionDir = Path.GetDirectoryName(solutionFile)!;
			var result = new List<DotNetProject>();

			foreach (string line in File.ReadLines(solutionFile))
			{
				Match m = s_solutionProjectLine.Match(line);
				if (!m.Success)
					continue;

				// Solution entries use backslashes. Converting them to the platform separator and
				// resolving them against the solution folder gives an absolute path: for example,
				// C:\sln plus src\App\App.csproj becomes C:\sln\src\App\App.csproj.
				string relPath = m.Groups[1].Value.Replace('\\', Path.DirectorySeparatorChar);
				string fullPath = Path.GetFullPath(Path.Combine(solutionDir, relPath));

				if (File.Exists(fullPath))
					result.Add(CreateProject(fullPath));
			}

			return result;
		}

		private IList<DotNetProject> CollectFromDirectory(string rootDir)
		{
			var result = new List<DotNetProject>();
			CollectFromDirectoryRecursive(new DirectoryInfo(rootDir), result);
			// Only the tree walk sorts its results. Sorting by full path, ignoring case, keeps the
			// build order the same from run to run.
			return result.OrderBy(p => p.ProjectFile, StringComparer.OrdinalIgnoreCase).ToList();
		}

		/// <summary>
		/// Walks depth-first. A folder whose name is in s_skipDirs is skipped together with
		/// everything below it, and this includes the starting folder, so a root named bin yields
		/// nothing. A folder that cannot be read or disappears during the walk is abandoned with
		/// its subtree, but projects already added are kept.
		/// </summary>
		private static void CollectFromDirectoryRecursive(DirectoryInfo di, List<DotNetProject> result)
		{
			if (s_skipDirs.Contains(di.Name))
				return;

			try
			{
				foreach (FileInfo f in di.EnumerateFiles("*.*", SearchOption.TopDirectoryOnly))
				{
					// Enumeration uses *.*, and the file is then checked with EndsWith, so only
					// names ending in one of the three extensions, in any case, become projects.
					if (s_extensions.Any(ext => f.Name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
						result.Add(CreateProject(f.FullName));
				}

				foreach (DirectoryInfo sub in di.EnumerateDirectories())
					CollectFromDirectoryRecursive(sub, result);
			}
			catch (UnauthorizedAccessException)
			{
			}
			catch (DirectoryNotFoundException)
			{
			}
		}

		private static DotNetProject CreateProject(string projectFile) =>
			new DotNetProject(projectFile, DetectFormat(projectFile));

		/// <summary>
		/// A non-blank Sdk attribute on the root element marks an SDK-style project. A missing or
		/// blank attribute, or a file that fails to load as XML, gives Legacy, so that project
		/// builds through MSBuild.
		/// </summary>
		public static DotNetProjectFormat DetectFormat(string projectFile)
		{
			try
			{
				XDocument xdoc = XDocument.Load(projectFile);
				string? sdk = xdoc.Root?.Attribute("Sdk")?.Value;
				return string.IsNullOrWhiteSpace(sdk) ? DotNetProjectFormat.Legacy : DotNetProjectFormat.Sdk;
			}
			catch
			{
				return DotNetProjectFormat.Legacy;
			}
		}

		/// <summary>
		/// A blank configuration becomes Release, and any other value is trimmed. Format then
		/// chooses between the dotnet CLI and MSBuild, and the runner's exit code and text are
		/// wrapped together with the project name.
		/// </summary>
		public async Task<DotNetBuildResult> BuildAsync(
			DotNetProject project,
			DotNetBuildMode mode,
			string configuration = "Release",
			string? outputPath = null,
			Action<string>? output = null,
			CancellationToken cancellationToken = default)
		{
			if (project == null)
				throw new ArgumentNullException(nameof(project));

			if (string.IsNullOrWhiteSpace(project.ProjectFile) || !File.Exists(project.ProjectFile))
				throw new FileNotFoundException("Project file not found for project " + project.Name, project.ProjectFile);

			configuration = string.IsNullOrWhiteSpace(configuration) ? "Release" : configuration.Trim();

			var result = project.Format == DotNetProjectFormat.Sdk
				? await BuildWithDotNetAsync(project, mode, configuration, outputPath, output, cancellationToken)
				: await BuildWithMSBuildAsync(project, mode, configuration, outputPath, output, cancellationToken);

			return new DotNetBuildResult(project.Name, result.ExitCode, result.StandardOutput, result.StandardError);
		}

		/// <summary>
		/// Runs projects in order, one at a time, and checks for cancellation before each one. The
		/// first failed result ends the loop and is the last entry in the returned list.
		/// </summary>
		public async Task<IList<DotNetBuildResult>> BuildAsync(
			IEnumerable<DotNetProject> projects,
			DotNetBuildMode mode,
			string configuration = "Release",
			string? outputPath = null,
			Action<string>? output = null,
			CancellationToken cancellationToken = default)
		{
			if (projects == null)
				throw new ArgumentNullException(nameof(projects));

			var results = new List<DotNetBuildResult>();

			foreach (DotNetProject project in projects)
			{
				cancellationToken.ThrowIfCancellationRequested();
				DotNetBuildResult result = await BuildAsync(project, mode, configuration, outputPath, output, cancellationToken);
				results.Add(result);

				if (!result.Success)
				{
					break;
				}
			}

			return results;
		}

		private static async Task<StreamingCommandResult> BuildWithDotNetAsync(
			DotNetProject project,
			DotNetBuildMode mode,
			string configuration,
			string? outputPath,
			Action<string>? output,
			CancellationToken cancellationToken)
		{
			// Produces dotnet build or dotnet publish <project> -c <configuration> [-o
			// <outputPath>]. The list goes to the runner as it is; the joined, quoted string is
			// only echoed.
			string command = mode == DotNetBuildMode.Publish ? "publish" : "build";
			var arguments = new List<string> { command, project.ProjectFile, "-c", configuration };

			if (!string.IsNullOrWhiteSpace(outputPath))
			{
				arguments.Add("-o");
				arguments.Add(outputPath!);
			}

			output?.Invoke("dotnet " + string.Join(" ", arguments.Select(QuoteIfNeeded)));

			return await StreamingCommandRunner.RunAsync(
				fileName: "dotnet",
				arguments: arguments,
				workingDirectory: project.ProjectPath,
				onStandardOutput: output,
				onStandardError: line => output?.Invoke("[stderr] " + line),
				cancellationToken: cancellationToken);
		}

		private static async Task<StreamingCommandResult> BuildWithMSBuildAsync(
			DotNetProject project,
			DotNetBuildMode mode,
			string configuration,
			string? outputPath,
			Action<string>? output,
			CancellationToken cancellationToken)
		{
			string msbuild = MSBuildLocator.Find();

			var arguments = new List<string>
			{
				project.ProjectFile,
				"/t:" + (mode == DotNetBuildMode.Publish ? "Publish" : "Build"),
				"/p:Configuration=" + configuration,
				"/nologo",
				"/v:minimal"
			};

			if (!string.IsNullOrWhiteSpace(outputPath))
			{
				// Whatever trailing slashes the value has are replaced by exactly one backslash,
				// so C:\out, C:\out/ and C:\out\\ all become C:\out\. The value is then passed as
				// PublishDir for a publish, or as OutDir otherwise.
				string dir = outputPath!.TrimEnd('\\', '/') + "\\";
				arguments.Add(mode == DotNetBuildMode.Publish ? "/p:PublishDir=" + dir : "/p:OutDir=" + dir);
			}

			output?.Invoke("MSBuild: " + msbuild + " " + string.Join(" ", arguments.Select(QuoteIfNeeded)));

			return await StreamingCommandRunner.RunAsync(
				fileName: msbuild,
				arguments: arguments,
				workingDirectory: project.ProjectPath,
				onStandardOutput: output,
				onStandardError: line => output?.Invoke("[stderr] " + line),
				cancellationToken: cancellationToken);
		}

		/// <summary>
		/// Used for display only. It wraps an argument that contains a space in quotes and does not
		/// escape quotes already inside it.
		/// </summary>
		private static string QuoteIfNeeded(string argument) =>
			argument.Contains(' ') ? "\"" + argument + "\"" : argument;
	}
}
