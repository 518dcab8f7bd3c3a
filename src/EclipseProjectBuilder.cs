/*
 * Creates a minimal Eclipse Java project inside an existing workspace. CreateJarProject validates
 * its inputs and creates the src, bin and .settings folders. It then writes .project, .classpath
 * and the compiler preferences, each only when that file is missing, and finally adds a folder for
 * the project in the workspace's project registry. Running it again on the same project therefore
 * keeps any existing files and only fills in missing ones.
 */
using System;
using System.IO;
using System.Security;
using System.Text;

namespace Belveza.Development {
    public class EclipseProjectBuilder {
        /// <summary>
        /// Creates an empty Java project that can be imported via <c>File ▸ Import ▸
        /// General ▸ Existing Projects into Workspace</c>.</summary>
        /// <param name="workspacePath">Root directory of the Eclipse workspace.</param>
        /// <param name="name">Name of the project folder and Eclipse project.</param>
        /// <param name="javaVersion">Eclipse JavaSE execution-environment name, for example <c>21</c>.</param>
        /// <returns>Path of the created project directory.</returns>
        public string CreateJarProject(string workspacePath, string name, string javaVersion = "21") {
            if (string.IsNullOrWhiteSpace(workspacePath) || !EclipseLibraryAdjuster.IsEclipseWorkspace(workspacePath)) throw new DirectoryNotFoundException($"Eclipse workspace not found: {workspacePath}");
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Project name must be specified.", nameof(name));
            // "." and ".." pass the character test but would resolve to the workspace itself or
            // its parent.
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name == "." || name == "..") throw new ArgumentException("Project name contains invalid file-name characters.", nameof(name));
            if (string.IsNullOrWhiteSpace(javaVersion)) throw new ArgumentException("Java version must be specified.", nameof(javaVersion));

            var fullWorkspacePath = Path.GetFullPath(workspacePath);
            var projectPath = Path.Combine(fullWorkspacePath, name);
            var projectFilePath = Path.Combine(projectPath, ".project");
            // An existing folder is accepted only when it already holds a .project file.
            if (Directory.Exists(projectPath) && !File.Exists(projectFilePath)) throw new IOException($"A non-Eclipse directory with this name already exists: {projectPath}");
            if (File.Exists(projectPath)) throw new IOException($"A file with this project name already exists: {projectPath}");

            Directory.CreateDirectory(Path.Combine(projectPath, "src"));
            Directory.CreateDirectory(Path.Combine(projectPath, "bin"));
            Directory.CreateDirectory(Path.Combine(projectPath, ".settings"));
            // UTF8Encoding(false) writes the files without a byte-order mark.
            if (!File.Exists(projectFilePath)) File.WriteAllText(projectFilePath, CreateProjectFile(name), new UTF8Encoding(false));
            if (!File.Exists(Path.Combine(projectPath, ".classpath"))) File.WriteAllText(Path.Combine(projectPath, ".classpath"), CreateClasspathFile(javaVersion), new UTF8Encoding(false));
            if (!File.Exists(Path.Combine(projectPath, ".settings", "org.eclipse.jdt.core.prefs"))) File.WriteAllText(Path.Combine(projectPath, ".settings", "org.eclipse.jdt.core.prefs"), CreateCompilerPreferences(javaVersion), new UTF8Encoding(false));
            // Registration runs last, so a missing registry folder throws only after the project
            // files already exist on disk.
            RegisterProject(fullWorkspacePath, name);
            return projectPath;
        }

        private static void RegisterProject(string workspacePath, string name) {
            var resourcesPath = Path.Combine(workspacePath, @".metadata\.plugins\org.eclipse.core.resources\.projects");
            if (!Directory.Exists(resourcesPath)) throw new DirectoryNotFoundException($"Eclipse project registry not found: {resourcesPath}");
            Directory.CreateDirectory(Path.Combine(resourcesPath, name));
        }

        /// <summary>
        /// SecurityElement.Escape makes the name safe as XML text, e.g. "A&amp;B" is written as
        /// "A&amp;amp;B".
        /// </summary>
        private static string CreateProjectFile(string name) => $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<projectDescription>
	<name>{SecurityElement.Escape(name)}</name>
	<comment></comment>
	<projects>
	</projects>
	<buildSpec>
		<buildCommand>
			<name>org.eclipse.jdt.core.javabuilder</name>
			<arguments>
			</arguments>
		</buildCommand>
	</buildSpec>
	<natures>
		<nature>org.eclipse.jdt.core.javanature</nature>
	</natures>
</projectDescription>
";

        /// <summary>
        /// The version is appended to "JavaSE-", so "21" selects the JavaSE-21 execution
        /// environment.
        /// </summary>
        private static string CreateClasspathFile(string javaVersion) => $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<classpath>
	<classpathentry kind=""src"" path=""src""/>
	<classpathentry kind=""con"" path=""org.eclipse.jdt.launching.JRE_CONTAINER/org.eclipse.jdt.internal.debug.ui.launcher.StandardVMType/JavaSE-{SecurityElement.Escape(javaVersion)}""/>
	<classpathentry kind=""output"" path=""bin""/>
</classpath>
";

        /// <summary>
        /// Plain properties text, so the version is written unescaped and used for target platform,
        /// compliance and source alike.
        /// </summary>
        private static string CreateCompilerPreferences(string javaVersion) => $@"eclipse.preferences.version=1
org.eclipse.jdt.core.compiler.codegen.targetPlatform={javaVersion}
org.eclipse.jdt.core.compiler.compliance={javaVersion}
org.eclipse.jdt.core.compiler.release=enabled
org.eclipse.jdt.core.compiler.source={javaVersion}
";
    }
}
