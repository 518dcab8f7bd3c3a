namespace Belveza.Development
{
    /// <summary>
    /// Represents a reference to a development project, including its location, metadata, and classification details.
    /// </summary>
    /// <remarks>This class provides information about a development project, including its full path, name, last modification
    /// time, target language, and associated development environment. It can be used to manage, locate, or display
    /// information about projects within a development toolchain or project management system.</remarks>
    public class DevelopmentProjectReference
    {
        /// <summary>
        /// Gets or sets the date and time, in Coordinated Universal Time (UTC), when the resource was last modified.
        /// </summary>
        public DateTime LastWriteTimeUtc { get; set; }
        /// <summary>
        /// Gets or sets the full path or identifier that uniquely references a resource.
        /// </summary>
        public string? FullName { get; set; }
        /// <summary>
        /// Gets or sets the name associated with this instance.
        /// </summary>
        public string? Name { get; set; }
        /// <summary>
        /// Gets or sets the programming language associated with the development project.
        /// </summary>
        public DevelopmentProjectLanguage Language { get; set; }
        /// <summary>
        /// Gets or sets the integrated development environment (IDE) associated with the current development project.
        /// </summary>
        public DevelopmentProjectIDE IDE { get; set; }
        /// <summary>
        /// Gets or sets the root directory path for the project or resource.
        /// </summary>
        public string? RootDirectory { get; set; }
        /// <summary>
        /// Gets or sets the source marker file name within the project or resource.
        /// </summary>
        public string? SourceMarker { get; set; }

        /// <summary>
        /// Determines whether the current instance represents build output or a build tool's cache or dependency
        /// directory within a file system path.
        /// </summary>
        /// <remarks>This method is useful for filtering out generated files, build artifacts, or
        /// dependency folders when analyzing or processing source code or project files. The check is case-insensitive
        /// and applies to typical build and dependency directories such as 'bin', 'obj', '.git', 'node_modules', and
        /// 'packages'.</remarks>
        /// <returns>true if the instance is considered build output or part of a known build or dependency directory; otherwise,
        /// false.</returns>
        public bool IsBuildOutput()
        {
            // The check uses backslash separators only, so a path with forward slashes never
            // counts as build output. Lowering the case first makes "\Bin\" match as well.
            string? v = FullName?.ToLowerInvariant ();

            // Each name has to sit between two separators, so a folder merely named "binaries" or
            // "objects" does not match.
            return v == null ? false : v.Contains ( "\\bin\\" )
                                            || v.Contains ( "\\obj\\" )
                                            || v.Contains ( "\\.git\\" )
                                            || v.Contains ( "\\node_modules\\" )
                                            || v.Contains ( "\\packages\\" );
        }

        /// <summary>
        /// Returns a string that represents the current project, including its name, language, and associated IDE.
        /// </summary>
        /// <returns>A string containing the project name, programming language, and IDE, formatted for display.</returns>
        public override string ToString()
        {
            return $"{Name} ({Language}, {IDE})";
        }
    }
}
