/*
 * Finds Ant build files in a folder tree and runs each one through the ant.cmd script of an Ant
 * installation by way of cmd.exe, passing output lines to a callback as they arrive. The
 * constructor resolves the installation folder and checks it once. Collect turns every build.xml
 * in a tree into an AntProject, sorted by path. The BuildAsync overloads go from a folder, to a
 * sequence of projects, to a single project, and the sequence form stops after the first result
 * that does not report Success. StreamingCommandRunner does the process work, and its exit code
 * and text are copied into an AntBuildResult.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Belveza.Development.Ant
{
	public class AntBuilder
	{
		private readonly string m_antDir;
		private readonly string m_libDir;
		private readonly string m_binFile;

		public string AntHome
		{
			get
			{
				return m_antDir;
			}
		}

		/// <summary>
		/// An explicit antDir is used first. A null or empty one falls back to the ANT_HOME
		/// environment variable, and if both are empty an ArgumentException is raised. The checks
		/// then run in order: the folder, its lib subfolder, then bin\ant.cmd. A partial
		/// installation therefore fails here, when the builder is created, and not later during a
		/// build.
		/// </summary>
		public AntBuilder(string? antDir = null)
		{
			if (String.IsNullOrEmpty(antDir))
                antDir = Environment.GetEnvironmentVariable("ANT_HOME");

			if (String.IsNullOrEmpty(antDir))
                throw new ArgumentException("AntDir is null. ANT_HOME environment variable not set");

			m_antDir = antDir;
			m_libDir = Path.Combine(m_antDir, "lib");
			m_binFile = Path.Combine(m_antDir, "bin", "ant.cmd");

			if (!Directory.Exists(m_antDir))
				throw new DirectoryNotFoundException("Ant-Dir not found --> " + m_antDir);

			if (!Directory.Exists(m_libDir))
				throw new DirectoryNotFoundException("Lib-Dir not found --> " + m_libDir);

			if (!File.Exists(m_binFile))
				throw new FileNotFoundException("Bin-File not found --> " + m_binFile);
		}

		/// <summary>
		/// The search covers the whole tree, so a build.xml at any depth counts. A blank path or a
		/// missing folder gives false without searching.
		/// </summary>
		public static bool IsAntWorkspace(string workspacePath)
		{
			return !string.IsNullOrWhiteSpace(workspacePath)
				&& Directory.Exists(workspacePath)
				&& Directory.EnumerateFiles(workspacePath, "build.xml", SearchOption.AllDirectories).Any();
		}

		/// <summary>
		/// Each build.xml below inputDir becomes one project, and a tree without any gives an empty
		/// list. Sorting by full path, ignoring case, gives a fixed build order: for example,
		/// C:\src\A\build.xml comes before c:\src\b\build.xml.
		/// </summary>
		public IList<AntProject> Collect(string inputDir)
		{
			if (string.IsNullOrWhiteSpace(inputDir))
				throw new ArgumentNullException(nameof(inputDir));

			if (!Directory.Exists(inputDir))
				throw new DirectoryNotFoundException("Input dir " + inputDir + " not found");

			var dir = new DirectoryInfo(inputDir);

			return dir.GetFiles("build.xml", SearchOption.AllDirectories)
				.Select(i => new AntProject(i.FullName))
				.OrderBy(p => p.BuildFile, StringComparer.OrdinalIgnoreCase)
				.ToList();
		}

		/// <summary>
		/// Builds one project by running cmd.exe /d /c call ant.cmd -lib &lt;lib&gt; -f
		/// &lt;build.xml&gt; [target], with the project folder as the working directory. Standard
		/// output lines go to output unchanged, and standard error lines go with a [stderr] prefix.
		/// A null output drops the live lines, but the result is still built from the runner's
		/// StandardOutput and StandardError.
		/// </summary>
		public async Task<AntBuildResult> BuildAsync(AntProject project, string? target = null,
			Action<string>? output = null, CancellationToken cancellationToken = default)
		{
			if (project == null)
				throw new ArgumentNullException(nameof(project));

			if (string.IsNullOrWhiteSpace(project.BuildFile) || !File.Exists(project.BuildFile))
				throw new FileNotFoundException("build.xml not found for project " + project.Name, project.BuildFile);

			// The target ends up on a cmd.exe command line, so only letters, digits and the
			// characters _ . : - are accepted. For example, "dist" and "compile:all" pass, while
			// "clean & x" raises an ArgumentException. A null or blank target skips this check,
			// and no target argument is added.
			if (!string.IsNullOrWhiteSpace(target) && !Regex.IsMatch(target, @"^[A-Za-z0-9_.:-]+$"))
				throw new ArgumentException("Ant target contains unsupported characters.", nameof(target));

			var arguments = new List<string>
			{
				"/d",
				"/c",
				"call",
                m_binFile,
				"-lib",
				m_libDir,
				"-f",
				project.BuildFile
			};

			if (!string.IsNullOrWhiteSpace(target))
				arguments.Add(target!);

			// This echo is for display only. The runner receives the argument list, not this
			// quoted string.
			output?.Invoke("Ant: " + m_binFile + " -lib \"" + m_libDir + "\" -f \"" + project.BuildFile + "\"" + (string.IsNullOrWhiteSpace(target) ? "" : " " + target));

			StreamingCommandResult result = await StreamingCommandRunner.RunAsync(
				fileName: "cmd.exe",
				arguments: arguments,
				workingDirectory: project.ProjectPath,
				onStandardOutput: output,
				onStandardError: line => output?.Invoke("[stderr] " + line),
				cancellationToken: cancellationToken);

			return new AntBuildResult(project.Name, result.ExitCode, result.StandardOutput, result.StandardError);
		}

		/// <summary>
		/// Projects run one after another in the order given, and cancellation is checked before
		/// each one starts. The loop ends after the first failed result, which is still added, so
		/// the length of the list shows how far the run got.
		/// </summary>
		public async Task<IList<AntBuildResult>> BuildAsync(IEnumerable<AntProject> projects, string? target = null,
			Action<string>? output = null, CancellationToken cancellationToken = default)
		{
			if (projects == null)
				throw new ArgumentNullException(nameof(projects));

			var results = new List<AntBuildResult>();

			foreach (AntProject project in projects)
			{
				cancellationToken.ThrowIfCancellationRequested();
				AntBuildResult result = await BuildAsync(project, target, output, cancellationToken);
				results.Add(result);

				if (!result.Success)
				{
					break;
				}
			}

			return results;
		}

		public async Task<IList<AntBuildResult>> BuildAsync(string inputDir, string? target = null,
			Action<string>? output = null, CancellationToken cancellationToken = default)
		{
		    // Collect throws for a blank or missing folder before any build starts.
		    IList<AntProject> projects = Collect(inputDir);
			return await BuildAsync(projects, target, output, cancellationToken);
		}
	}
}
