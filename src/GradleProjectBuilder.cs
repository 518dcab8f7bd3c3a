/*
 * Finds the subprojects of a Gradle workspace and builds selected ones through cmd.exe. A
 * workspace is a folder containing settings.gradle or settings.gradle.kts, and both async entry
 * points check this first. Discovery first derives project paths from the folder layout and only
 * runs the Gradle wrapper's projects task when that finds nothing. For the build task, the
 * workspace's build-project.cmd runs once per project. Any other task is sent as a single wrapper
 * call with "path:task" arguments. Output lines go to an optional callback as they arrive, and
 * stderr lines are marked with a prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Belveza.Development
{
    /// <summary>
    /// GradlePath is the colon-separated project path Gradle uses, for example :libs:core, and
    /// BuildAsync passes it on to the script or wrapper. Name and Category are filled in by
    /// whichever discovery route created the object.
    /// </summary>
    public sealed class GradleProject
    {
        public string Name { get; set; }
        public string GradlePath { get; set; }
        public string Category { get; set; }

        public override string ToString() => GradlePath;
    }

    /// <summary>
    /// Exit code and captured text of one Gradle run or script sequence. Success means exit code
    /// zero.
    /// </summary>
    public sealed class GradleBuildResult
    {
        public GradleBuildResult(int exitCode, string standardOutput, string standardError)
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

    public sealed class GradleProjectBuilder
    {
        /// <summary>
        /// Matches lines such as Project ':libs:core' in the projects task output and captures the
        /// path, which must start with a colon.
        /// </summary>
        private static readonly Regex s_projectLine = new Regex("Project\\s+'(?<path>:[^']+)'", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Checks only that the folder and a settings file exist. The settings file's contents are
        /// not read.
        /// </summary>
        public static bool IsGradleWorkspace(string workspacePath)
        {
            return !string.IsNullOrWhiteSpace(workspacePath)
                && Directory.Exists(workspacePath)
                && (File.Exists(Path.Combine(workspacePath, "settings.gradle"))
                    || File.Exists(Path.Combine(workspacePath, "settings.gradle.kts")));
        }

        public async Task<List<GradleProject>> DiscoverProjectsAsync(
            string workspacePath,
            Action<string> output = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Throws DirectoryNotFoundException when the folder is not a Gradle workspace.
            EnsureWorkspace(workspacePath);

            var categorizedProjects = DiscoverCategorizedProjects(workspacePath);
            // The folder-layout result is used whenever it finds at least one project. Gradle is
            // started only when it finds none.
            if (categorizedProjects.Count > 0)
            {
                output?.Invoke("Discovered " + categorizedProjects.Count + " projects from the categorized Gradle workspace structure.");
                return categorizedProjects;
            }

            StreamingCommandResult result = await RunWrapperAsync(
                workspacePath,
                new[] { "projects", "--console=plain", "--no-daemon" },
                output,
                cancellationToken);

            // A non-zero exit raises InvalidOperationException carrying the wrapper's standard
            // error text.
            if (!result.Success)
                throw new InvalidOperationException("Gradle project discovery failed with exit code " + result.ExitCode + ".\n" + result.StandardError);

            // Duplicate paths are dropped case-insensitively. Name is the last segment and
            // Category is the first segment after the leading colon. For example, :libs:core gives
            // Name core and Category libs, while :app gives app for both.
            return s_projectLine.Matches(result.StandardOutput)
                .Cast<Match>()
                .Select(match => match.Groups["path"].Value)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(path => new GradleProject
                {
                    GradlePath = path,
                    Name = path.Split(':').Last(),
                    Category = path.Split(':').Skip(1).FirstOrDefault() ?? string.Empty
                })
                .OrderBy(project => project.GradlePath, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Each subfolder of libs, programs and webapps (except build, bin and .gradle) gets the
        /// identity category/folder. Top-level folders that are not category names, do not start
        /// with a dot and contain a src folder get the bare folder name. Entries are sorted by
        /// identity before paths are assigned, so the same folder set always gets the same
        /// numbering.
        /// </summary>
        private static List<GradleProject> DiscoverCategorizedProjects(string workspacePath)
        {
            var categories = new[] { "libs", "programs", "webapps" };
            var ignoredNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "build", "bin", ".gradle" };
            var discovered = new List<(string Path, string Identity)>();

            foreach (var category in categories)
            {
                string categoryRoot = Path.Combine(workspacePath, category);
                if (!Directory.Exists(categoryRoot))
                    continue;

                // Unlike top-level folders, subfolders here need no src folder.
                discovered.AddRange(Directory.GetDirectories(categoryRoot)
                    .Where(path => !ignoredNames.Contains(Path.GetFileName(path)))
                    .Select(path => (path, Identity: category + "/" + Path.GetFileName(path))));
            }

            var categoryNames = new HashSet<string>(categories, StringComparer.OrdinalIgnoreCase);
            discovered.AddRange(Directory.GetDirectories(workspacePath)
                .Where(path =>
                {
                    string name = Path.GetFileName(path);
                    return !categoryNames.Contains(name)
                        && !name.StartsWith(".")
                        && Directory.Exists(Path.Combine(path, "src"));
                })
                .Select(path => (path, Identity: Path.GetFileName(path))));

            var usedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var projects = new List<GradleProject>();

            foreach (var item in discovered.OrderBy(item => item.Identity, StringComparer.OrdinalIgnoreCase))
            {
                string sourcePath = item.Path;
                // Each identity segment is sanitized on its own, so libs/My Lib becomes
                // :libs:my-lib.
                string[] identitySegments = item.Identity
                    .Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(SanitizeProjectId)
                    .ToArray();
                string gradlePath = ":" + string.Join(":", identitySegments);
                string candidate = gradlePath;

                // Sanitizing can make different folders collide; for example, My Lib and my_lib
                // both become my-lib. HashSet.Add returns false for a path already taken, so the
                // later entry in sorted order gets -2, then -3 and so on.
                for (int suffix = 2; !usedPaths.Add(candidate); suffix++)
                    candidate = gradlePath + "-" + suffix;

                projects.Add(new GradleProject
                {
                    GradlePath = candidate,
                    Name = new DirectoryInfo(sourcePath).Name,
                    Category = identitySegments.Length > 1 ? identitySegments[0] : string.Empty
                });
            }

            return projects;
        }

        /// <summary>
        /// Lowercases the name, replaces each run of characters outside a-z and 0-9 with one
        /// hyphen, then trims hyphens from both ends. "My__Lib 2" becomes my-lib-2, and a name with
        /// no letters or digits becomes project.
        /// </summary>
        private static string SanitizeProjectId(string name)
        {
            string id = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
            return string.IsNullOrEmpty(id) ? "project" : id;
        }

        public async Task<GradleBuildResult> BuildAsync(
            string workspacePath,
            IEnumerable<GradleProject> projects,
            string taskName = "build",
            Action<string> output = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            EnsureWorkspace(workspacePath);

            // A blank task defaults to build. The task is limited to letters, digits, underscore,
            // dot and hyphen before it is placed on a cmd.exe command line.
            string task = string.IsNullOrWhiteSpace(taskName) ? "build" : taskName.Trim();
            if (!Regex.IsMatch(task, "^[A-Za-z0-9_.-]+$"))
                throw new ArgumentException("Gradle task contains unsupported characters.", nameof(taskName));

            // Null projects and projects without a GradlePath are dropped. Each remaining project
            // becomes path:task, for example :libs:core:test.
            var arguments = projects
                .Where(project => project != null && !string.IsNullOrWhiteSpace(project.GradlePath))
                .Select(project => project.GradlePath + ":" + task)
                .ToList();

            if (arguments.Count == 0)
                throw new ArgumentException("At least one Gradle project must be selected.", nameof(projects));

            // The build task, in any letter case, skips the wrapper, and the argument list here
            // only serves to reject an empty selection. The script runner receives the original
            // sequence, which it filters only for nulls.
            if (string.Equals(task, "build", StringComparison.OrdinalIgnoreCase))
                return await RunProjectBuildScriptsAsync(workspacePath, projects, output, cancellationToken);

            // Plain console keeps the output line-based for the callback. With --no-daemon, Gradle
            // finishes without leaving a background daemon.
            arguments.Add("--console=plain");
            arguments.Add("--no-daemon");

            StreamingCommandResult result = await RunWrapperAsync(workspacePath, arguments, output, cancellationToken);
            return new GradleBuildResult(result.ExitCode, result.StandardOutput, result.StandardError);
        }

        /// <summary>
        /// Runs build-project.cmd once per project, one after another, with the Gradle path as its
        /// only argument. It stops at the first failure and returns that exit code along with all
        /// output collected so far. Cancellation is checked before each project and also passed to
        /// the runner.
        /// </summary>
        private static async Task<GradleBuildResult> RunProjectBuildScriptsAsync(
            string workspacePath,
            IEnumerable<GradleProject> projects,
            Action<string> output,
            CancellationToken cancellationToken)
        {
            string script = Path.Combine(workspacePath, "build-project.cmd");
            if (!File.Exists(script))
                throw new FileNotFoundException("Gradle project build script not found: " + script, script);

            output?.Invoke("Gradle build script: " + script);

            StringBuilder standardOutput = new StringBuilder();
            StringBuilder standardError = new StringBuilder();

            foreach (GradleProject project in projects.Where(project => project != null))
            {
                cancellationToken.ThrowIfCancellationRequested();
                output?.Invoke("Building " + project.GradlePath + "...");

                StreamingCommandResult result = await StreamingCommandRunner.RunAsync(
                    "cmd.exe",
                    new[] { "/d", "/c", "call", script, project.GradlePath },
                    workspacePath,
                    line =>
                    {
                        // Each line is stored and also forwarded. Stderr lines get the [stderr]
                        // prefix only in the callback, not in the stored text.
                        standardOutput.AppendLine(line);
                        output?.Invoke(line);
                    },
                    line =>
                    {
                        standardError.AppendLine(line);
                        output?.Invoke("[stderr] " + line);
                    },
                    cancellationToken);

                if (!result.Success)
                    return new GradleBuildResult(result.ExitCode, standardOutput.ToString(), standardError.ToString());
            }

            // Reached only when every script run succeeded, or when there were no non-null
            // projects; in that case the result has empty text.
            return new GradleBuildResult(0, standardOutput.ToString(), standardError.ToString());
        }

        private static async Task<StreamingCommandResult> RunWrapperAsync(
            string workspacePath,
            IEnumerable<string> wrapperArguments,
            Action<string> output,
            CancellationToken cancellationToken)
        {
            // If both files exist, gradlew.cmd is preferred over gradlew.bat.
            var wrapperCandidates = new[]
            {
                Path.Combine(workspacePath, "gradlew.cmd"),
                Path.Combine(workspacePath, "gradlew.bat")
            };

            string wrapper = wrapperCandidates.FirstOrDefault(File.Exists);
            if (string.IsNullOrWhiteSpace(wrapper))
                throw new FileNotFoundException("Gradle wrapper not found. Expected gradlew.cmd or gradlew.bat in the selected workspace: " + workspacePath);

            output?.Invoke("Gradle wrapper: " + wrapper);

            // /d skips cmd AutoRun commands, /c exits when the command ends, and call runs the
            // batch wrapper with the given arguments.
            var cmdArguments = new List<string> { "/d", "/c", "call", wrapper };
            cmdArguments.AddRange(wrapperArguments);

            // Standard output lines reach the callback unchanged, while standard error lines get
            // the [stderr] prefix.
            return await StreamingCommandRunner.RunAsync(
                "cmd.exe",
                cmdArguments,
                workspacePath,
                output,
                line => output?.Invoke("[stderr] " + line),
                cancellationToken);
        }

        private static void EnsureWorkspace(string workspacePath)
        {
            if (!IsGradleWorkspace(workspacePath))
                throw new DirectoryNotFoundException("Gradle workspace not found: " + workspacePath);
        }
    }
}
